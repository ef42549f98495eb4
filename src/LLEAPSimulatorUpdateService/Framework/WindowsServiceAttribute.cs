using System;
using System.ServiceProcess;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// Describes a windows service: how it is registered and shown to the Service Control Manager.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class WindowsServiceAttribute : Attribute {
        /// <summary>
        /// Until set otherwise, the display name, description and event log source all repeat the
        /// name, and the start mode is Manual.
        /// </summary>
        public WindowsServiceAttribute(string name) {
            Name = name;
            DisplayName = name;
            Description = name;
            EventLogSource = name;
            StartMode = ServiceStartMode.Manual;
        }

        public string Name { get; private set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string EventLogSource { get; set; }

        /// <summary>
        /// Null or empty registers no dependencies.
        /// </summary>
        public string[] ServiceDependsOn { get; set; }

        public ServiceStartMode StartMode { get; set; }

        /// <summary>
        /// Throws rather than returning null, so an unmarked type fails at once. Because Inherited
        /// is true, a subclass picks up its base class's attribute.
        /// </summary>
        public static WindowsServiceAttribute Of(Type type) {
            var attribute = (WindowsServiceAttribute)GetCustomAttribute(type, typeof(WindowsServiceAttribute));
            if (attribute == null) {
                throw new InvalidOperationException(type.FullName + " has no WindowsService attribute");
            }
            return attribute;
        }
    }
}
