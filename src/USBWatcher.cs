using System;
using System.Management;

namespace UsbConfig
{
    /// <summary>
    /// Watches USB plug and unplug through WMI: the production-test windows hand it their event
    /// handler, which tells the two apart by the event class (__InstanceCreationEvent or
    /// __InstanceDeletionEvent) of a Win32_USBControllerDevice association.
    /// </summary>
    public class USBWatcher
    {
        private ManagementEventWatcher insertWatcher = null;
        private ManagementEventWatcher removeWatcher = null;

        /// <summary>
        /// Starts one watcher for insertions and one for removals, polled every withinInterval.
        /// </summary>
        public void AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            insertWatcher = new ManagementEventWatcher(scope, new WqlEventQuery("__InstanceCreationEvent", withinInterval, "TargetInstance ISA 'Win32_USBControllerDevice'"));
            insertWatcher.EventArrived += usbInsertHandler;
            insertWatcher.Start();

            removeWatcher = new ManagementEventWatcher(scope, new WqlEventQuery("__InstanceDeletionEvent", withinInterval, "TargetInstance ISA 'Win32_USBControllerDevice'"));
            removeWatcher.EventArrived += usbRemoveHandler;
            removeWatcher.Start();
        }

        /// <summary>
        /// Stops and disposes both watchers.
        /// </summary>
        public void RemoveUSBEventWatcher()
        {
            if (insertWatcher != null)
            {
                insertWatcher.Stop();
                insertWatcher.Dispose();
                insertWatcher = null;
            }
            if (removeWatcher != null)
            {
                removeWatcher.Stop();
                removeWatcher.Dispose();
                removeWatcher = null;
            }
        }
    }
}
