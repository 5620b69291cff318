/*
 * Exercises three pieces of the common library without the shared fixture. A traced component
 * writes start, message, exception and stop lines to a log whose name is "agent-" plus the process
 * id. The settings component refuses a value it cannot serialize and still keeps its stored values
 * on disk. The agent-component factory builds a type from an assembly-qualified name and hands the
 * agent to its constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;

using Jalderia.Agent.Common;
using Xunit;

namespace Jalderia.Common.Tests
{
    public class ComponentTests
    {
        /// <summary>
        /// A minimal concrete component: a null base argument and the Agent flag are enough here,
        /// and Stop calls Dispose from inside the class so the test can end the log.
        /// </summary>
        private class TracedComponent : JalderiaComponent
        {
            public TracedComponent() : base(null) { }

            public override JalderiaComponentFlag ComponentFlag
            {
                get { return JalderiaComponentFlag.Agent; }
            }

            public void Stop()
            {
                Dispose();
            }
        }

        [Fact]
        public void ComponentTracesToTheFileNamedInTheAppSettings()
        {
            var component = new TracedComponent();
            component.TraceMessage(JalderiaEventType.Info, "traced {0}", 42);
            component.TraceException(new InvalidOperationException("broken"), "failed");
            // Stopping before the file is read is what writes the closing line that the last
            // assertion looks for.
            component.Stop();

            var text = File.ReadAllText("agent-" + Process.GetCurrentProcess().Id + ".log");
            Assert.Contains("Component log started", text);
            Assert.Contains("Info: traced 42", text);
            Assert.Contains("System.InvalidOperationException: broken", text);
            Assert.Contains("Component log stopped", text);
        }

        [Fact]
        public void SettingsRefuseAValueTheirFileCannotKeep()
        {
            // The *computer* part of the file name takes the LocalComputer value, so this test
            // writes settings-refusing.dat. That file is deleted first so values from an earlier
            // run cannot be read back.
            var properties = new Dictionary<string, string> { { "SettingsFile", "settings-*computer*.dat" }, { "LocalComputer", "refusing" } };
            var path = new[] { "Components", "Tests" };
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings-refusing.dat"));
            var settings = new JalderiaSettingsComponent(null);
            ((IJalderiaComponentControl)settings).Initialize(properties);
            settings.SetKeyValue(path, "key", "kept", 1L);

            // A Process instance cannot be serialized. The write after it and the restarted read
            // show that the refused value left no entry and did not stop further saves.
            Assert.Throws<SerializationException>(() => settings.SetKeyValue(path, "key", "refused", Process.GetCurrentProcess()));
            settings.SetKeyValue(path, "key", "later", 2L);

            // A second component on the same properties reads the file back as a restarted process
            // would: "refused" is absent and "later" holds 2L.
            var restarted = new JalderiaSettingsComponent(null);
            ((IJalderiaComponentControl)restarted).Initialize(properties);
            object value;
            Assert.False(restarted.GetKeyValue(path, "key", "refused", out value));
            Assert.True(restarted.GetKeyValue(path, "key", "later", out value));
            Assert.Equal(2L, value);
        }

        public class AgentPlugIn
        {
            public IJalderiaAgent Agent;

            public AgentPlugIn(IJalderiaAgent agent)
            {
                Agent = agent;
            }
        }

        /// <summary>
        /// A transparent proxy typed as IJalderiaAgent stands in for the agent. Every call on it
        /// throws, so the test only compares references.
        /// </summary>
        private class AgentProxy : RealProxy
        {
            public AgentProxy() : base(typeof(IJalderiaAgent)) { }

            public override IMessage Invoke(IMessage msg)
            {
                throw new NotSupportedException();
            }
        }

        [Fact]
        public void AgentComponentIsCreatedFromItsTypeAndAssemblyWithTheAgent()
        {
            var agent = (IJalderiaAgent)new AgentProxy().GetTransparentProxy();
            var plugIn = JalderiaAgentComponentFactory<AgentPlugIn>.LoadAgentComponent(agent, typeof(AgentPlugIn).FullName + ", Jalderia.Common.Tests");
            Assert.Same(agent, plugIn.Agent);

            // Without the assembly name after the comma, the factory is expected to fail with
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => JalderiaAgentComponentFactory<AgentPlugIn>.LoadAgentComponent(agent, typeof(AgentPlugIn).FullName));
        }
    }
}
