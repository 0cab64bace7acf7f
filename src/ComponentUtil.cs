/*
 * Keeps one process-wide registry of components in static fields guarded by a single mutex.
 * Register and GetNextSeqID number components, and GetComponents filters by command processor id.
 * RegisterComponentListener uses that filter to hand a listener to the matching components, so a
 * component reaches a listener only if it was registered before the listener registered.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeLin
{
    public class ComponentUtil
    {
        private static int componentID = 0;
        private static ushort seqID = 0;
        private static List<Component> components = new List<Component>();
        private static CMutex @lock = new CMutex();

        public static void Register(Component me)
        {
            try
            {
                @lock.WaitForMutex();

                // A component already in the list keeps its id. Ids start at 1 because the counter
                // is raised before it is used.
                if (!components.Contains(me))
                {
                    componentID++;
                    me.id = componentID;
                    components.Add(me);
                }
            }
            catch { }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public static void GetNextSeqID(Component me)
        {
            try
            {
                @lock.WaitForMutex();

                seqID++;
                me.seqID = seqID;
            }
            catch { }
            finally
            {
                @lock.ReleaseMutex();
            }
        }

        public static List<Component> GetComponents(ushort commandProcessorID)
        {
            // Reads the list without taking the mutex.
            return components.FindAll(x => x.commandProcessorID == commandProcessorID);
        }

        public static void RegisterComponentListener(IComponentListener requester)
        {
            try
            {
                @lock.WaitForMutex();

                List<Component> myComponents = GetComponents(requester.listenerID);
                foreach (Component component in myComponents)
                {
                    component.RegisterComponentListener(requester);
                }
            }
            catch { }
            finally
            {
                @lock.ReleaseMutex();
            }
        }
    }
}
