/*
 * Serves computer and policy lookups from one in-memory copy of the directory data, which
 * Initialize loads from XML. Every lookup scans the Computers or Policies lists and takes the
 * first match, so duplicate ids or names resolve to the earliest entry. The local computer is
 * found by its machine name, and that match drives both GetComponentManager, which returns this
 * process's own manager for it, and SubmitPolicy, which queues policy tasks for it on the local
 * task manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using Jalderia.Common.Scheduler;

namespace Jalderia.Common
{
    /// <summary>
    /// The directory: computers, policies and their rules, read from the XML data file that the property
    /// "DirectoryFile" names. The property "LocalComputer" names the machine of this process.
    /// </summary>
    public class JalderiaDirectory : JalderiaComponent, IJalderiaDirectoryManager, IJalderiaPolicyManager
    {
        /// <summary>
        /// Starts empty so queries made before Initialize find nothing instead of failing on null.
        /// </summary>
        private JalderiaDirectoryData data = new JalderiaDirectoryData();
        private string localComputer;

        public JalderiaDirectory(IJalderiaComponentManager componentManager)
            : base(componentManager)
        {
        }

        public override JalderiaComponentFlag ComponentFlag
        {
            get { return JalderiaComponentFlag.Directory; }
        }

        protected override void Initialize(IDictionary<string, string> properties)
        {
            // The DirectoryFile property is required, and a missing key throws from the dictionary
            // indexer, while LocalComputer falls back to this machine's name.
            data = (JalderiaDirectoryData)new JalderiaScheduleXmlLoader(properties["DirectoryFile"]).Load(typeof(JalderiaDirectoryData));
            if (!properties.TryGetValue("LocalComputer", out localComputer))
            {
                localComputer = Environment.MachineName;
            }
        }

        #region IJalderiaDirectoryManager

        public bool GetLocalComputer(out JalderiaComputerInfo computerInfo)
        {
            // Machine names match without case, so HOST1 in the file finds a local name of host1;
            // with no match the out value is the default struct, with an empty id and a null name.
            var found = data.Computers.Where(x => string.Equals(x.machineName, localComputer, StringComparison.OrdinalIgnoreCase)).ToArray();
            computerInfo = found.FirstOrDefault();
            return found.Length > 0;
        }

        public bool GetComputer(ref JalderiaComputerInfo computerInfo)
        {
            var id = computerInfo.id;
            var found = data.Computers.Where(x => x.id == id).ToArray();
            if (found.Length > 0)
            {
                // With no match the caller's struct is left unchanged, id included.
                computerInfo = found[0];
            }

            return found.Length > 0;
        }

        public List<JalderiaComputerInfo> EnumComputers()
        {
            // Returns a new list, so callers may change it without touching the directory's data.
            return data.Computers.ToList();
        }

        /// <summary>
        /// The component manager of a computer: the local one, or a Remoting proxy to the address of another.
        /// </summary>
        public IJalderiaComponentManager GetComponentManager(Guid computerId)
        {
            JalderiaComputerInfo local;
            // The local computer's id short-circuits to this process's own manager, so local calls
            // never go through Remoting.
            if (GetLocalComputer(out local) && local.id == computerId)
            {
                return ComponentManager;
            }

            var computer = new JalderiaComputerInfo { id = computerId };
            if (!GetComputer(ref computer))
            {
                throw new JalderiaException(string.Format("Requested computer not found: {0}", computerId));
            }

            // Activator.GetObject builds a Remoting proxy for the stored address; the remote side
            // is contacted only when a member is called.
            return (IJalderiaComponentManager)Activator.GetObject(typeof(IJalderiaComponentManager), computer.address);
        }

        #endregion

        #region IJalderiaPolicyManager

        public bool GetPolicy(ref JalderiaPolicyInfo policyInfo)
        {
            var id = policyInfo.id;
            var found = data.Policies.Where(x => x.info.id == id).ToArray();
            if (found.Length > 0)
            {
                policyInfo = found[0].info;
            }

            return found.Length > 0;
        }

        public List<JalderiaPolicyInfo> EnumPolicies()
        {
            return data.Policies.Select(x => x.info).ToList();
        }

        public List<JalderiaPolicyInfo> EnumComputerPolicies(Guid computerId)
        {
            return data.Policies.Where(x => x.computers.Contains(computerId)).Select(x => x.info).ToList();
        }

        public List<JalderiaComputerInfo> EnumPolicyComputers(Guid policyId)
        {
            // Collects the computer ids from every policy entry with this id, then filters the
            // Computers list, so results follow that list's order and each of its entries appears
            // at most once.
            var computers = data.Policies.Where(x => x.info.id == policyId).SelectMany(x => x.computers);
            return data.Computers.Where(x => computers.Contains(x.id)).ToList();
        }

        public List<JalderiaPolicyRuleInfo> EnumPolicyRules(Guid policyId)
        {
            return data.Policies.Where(x => x.info.id == policyId).SelectMany(x => x.rules).ToList();
        }

        /// <summary>
        /// Submits the policy's task for the local computer.
        /// </summary>
        public void SubmitPolicy(Guid policyId, object parameter)
        {
            JalderiaComputerInfo local;
            if (!GetLocalComputer(out local))
            {
                throw new JalderiaException("Cannot identify local computer");
            }

            var taskManager = (IJalderiaTaskManager)ComponentManager.GetComponent(JalderiaComponentFlag.TaskManager);
            // The task id pairs the policy with the local computer and no component flag;
            // DateTime.Now gives a local-time submission time.
            taskManager.SubmitTask(new JalderiaTaskId(policyId, local.id, JalderiaComponentFlag.None), parameter, DateTime.Now);
        }

        #endregion
    }

    /// <summary>
    /// The directory's XML data file.
    /// </summary>
    [XmlRoot("Directory")]
    public class JalderiaDirectoryData
    {
        /// <summary>
        /// Each computer is read from a Computer element inside the Computers array element.
        /// </summary>
        [XmlArrayItem("Computer")]
        public List<JalderiaComputerInfo> Computers = new List<JalderiaComputerInfo>();

        [XmlArrayItem("Policy")]
        public List<JalderiaDirectoryPolicy> Policies = new List<JalderiaDirectoryPolicy>();
    }

    /// <summary>
    /// A policy of the data file with its computers and rules.
    /// </summary>
    public class JalderiaDirectoryPolicy
    {
        public JalderiaPolicyInfo info;

        /// <summary>
        /// Ids of the computers the policy applies to, each read from a computer element; rules are
        /// read from rule elements.
        /// </summary>
        [XmlArrayItem("computer")]
        public List<Guid> computers = new List<Guid>();

        [XmlArrayItem("rule")]
        public List<JalderiaPolicyRuleInfo> rules = new List<JalderiaPolicyRuleInfo>();
    }
}
