/*
 * Static event relay that passes mock handler invocations to subscribers; ResetEventHandler
 * removes all of them at once.
 */
using System;

namespace HardwareConnector.Mock
{
   public static class MockEventCoordinator
   {
       public static event EventHandler<MockInvokeEvent> Invoke;
       public static void OnInvoke(object sender, MockInvokeEvent e)
       {
           // With no subscriber, nothing happens.
           Invoke?.Invoke(sender, e);
       }

       public static void ResetEventHandler() 
       {
           Invoke = null;
       }
   }
}
