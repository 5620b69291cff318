/*
 * Maps the tasks config section onto typed properties through System.Configuration. The section
 * reads its scheduleFile and enabled attributes and keeps its task children in a default
 * collection. The collection builds one element for each task child and keys it by its id.
 */
using System.Configuration;

namespace Jalderia.Common.Scheduler
{
    /// <summary>
    /// The app config section that JalderiaScheduler.Start takes: the XML schedule file and the tasks to schedule from it.
    /// </summary>
    /// <example>
    /// &lt;tasks scheduleFile="schedule.xml" enabled="true"&gt;&lt;task id="..." enabled="true"/&gt;&lt;/tasks&gt;
    /// </example>
    public class TasksSection : ConfigurationSection
    {
        /// <summary>
        /// IsRequired makes loading the section fail with a configuration error when the attribute
        /// is missing.
        /// </summary>
        [ConfigurationProperty("scheduleFile", IsRequired = true)]
        public string ScheduleFile
        {
            get { return (string)this["scheduleFile"]; }
        }

        /// <summary>
        /// Without the attribute, Enabled reads true.
        /// </summary>
        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
        }

        /// <summary>
        /// The empty property name with IsDefaultCollection puts the task elements straight under
        /// the section element, with no wrapping element, and the getter must read the same empty
        /// key.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(JalderiaTaskConfigurationElement), AddItemName = "task")]
        public JalderiaTaskConfigurationElementCollection Tasks
        {
            get { return (JalderiaTaskConfigurationElementCollection)this[""]; }
        }
    }

    public class JalderiaTaskConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("id", IsKey = true, IsRequired = true)]
        public string Id
        {
            get { return (string)this["id"]; }
        }

        [ConfigurationProperty("enabled", DefaultValue = true)]
        public bool Enabled
        {
            get { return (bool)this["enabled"]; }
        }
    }

    public class JalderiaTaskConfigurationElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// This must match the AddItemName on the section property, or the task children are not
        /// recognized as items.
        /// </summary>
        protected override string ElementName
        {
            get { return "task"; }
        }

        /// <summary>
        /// BasicMap takes the children as bare task elements, with no add, remove or clear
        /// directives.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new JalderiaTaskConfigurationElement();
        }

        /// <summary>
        /// The id, which IsKey marks on the element, is the key of the map.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((JalderiaTaskConfigurationElement)element).Id;
        }
    }
}
