using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace Jalderia.Common
{
    /// <summary>
    /// Holds the components of this computer: creates them from their "Type, Assembly" names,
    /// starts them in order and stops them in reverse; other computers reach it over .NET Remoting.
    /// </summary>
    public class JalderiaComponentManager : MarshalByRefObject, IJalderiaComponentManager
    {
        private readonly List<JalderiaComponent> components = new List<JalderiaComponent>();
        private TcpChannel channel;

        public IJalderiaComponent GetComponent(JalderiaComponentFlag componentFlag)
        {
            lock (components)
            {
                // Matches the exact flag, so a mask of several bits finds nothing; with two
                // components of one flag, the first loaded wins.
                return components.FirstOrDefault(component => component.ComponentFlag == componentFlag);
            }
        }

        public JalderiaComponentFlag ComponentMask
        {
            get
            {
                lock (components)
                {
                    // OR of every loaded component's flag; None while nothing is loaded.
                    return components.Aggregate(JalderiaComponentFlag.None, (mask, component) => mask | component.ComponentFlag);
                }
            }
        }

        /// <summary>
        /// Creates the components named by their types, separated by ';'.
        /// </summary>
        public void Load(string componentTypes)
        {
            foreach (var typeName in componentTypes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An unknown name throws and ends the load, and the components created before it
                // stay in the list.
                var type = Type.GetType(typeName.Trim(), true);
                // Each component type needs a public constructor that takes an
                // IJalderiaComponentManager.
                var component = (JalderiaComponent)Activator.CreateInstance(type, (IJalderiaComponentManager)this);
                lock (components)
                {
                    components.Add(component);
                }
            }
        }

        /// <summary>
        /// Initializes every component with the properties, then starts them in order.
        /// </summary>
        public void Start(IDictionary<string, string> properties)
        {
            // Every component is initialized before any starts, so OnStart may rely on the other
            // components' properties.
            foreach (IJalderiaComponentControl component in components)
            {
                component.Initialize(properties);
            }

            foreach (IJalderiaComponentControl component in components)
            {
                component.OnStart();
            }
        }

        /// <summary>
        /// Publishes the manager at the local computer's address in the directory (tcp://host:port/name).
        /// </summary>
        public void Publish()
        {
            JalderiaComputerInfo localComputer;
            var directory = (IJalderiaDirectoryManager)GetComponent(JalderiaComponentFlag.Directory);
            if (!directory.GetLocalComputer(out localComputer) || string.IsNullOrEmpty(localComputer.address))
            {
                return;
            }

            // The URI's host and port set the listener, and its path without the leading '/'
            // becomes the name the object is served under.
            var address = new Uri(localComputer.address);
            var channelProperties = new Hashtable { { "port", address.Port }, { "bindTo", address.Host } };
            var serverFormatter = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Low };
            channel = new TcpChannel(channelProperties, new BinaryClientFormatterSinkProvider(), serverFormatter);
            ChannelServices.RegisterChannel(channel, false);
            RemotingServices.Marshal(this, address.AbsolutePath.TrimStart('/'), typeof(IJalderiaComponentManager));
        }

        /// <summary>
        /// Withdraws the manager from other computers, then stops and disposes the components in reverse order.
        /// </summary>
        public void Stop()
        {
            if (channel != null)
            {
                // Clearing channel afterwards lets a second Stop, or a Stop without Publish, skip
                // this part.
                RemotingServices.Disconnect(this);
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }

            // Reverse of load order, so a component stops before those loaded ahead of it.
            for (int i = components.Count - 1; i >= 0; i--)
            {
                try
                {
                    ((IJalderiaComponentControl)components[i]).OnStop();
                }
                catch (Exception e)
                {
                    // A failing OnStop is traced and the loop goes on, so every component is still
                    // disposed.
                    JalderiaInfrastructure.TraceException(e, "component {0} failed to stop", components[i].ComponentFlag);
                }

                ((IDisposable)components[i]).Dispose();
            }

            lock (components)
            {
                // From here GetComponent returns null and ComponentMask is None.
                components.Clear();
            }
        }

        public override object InitializeLifetimeService()
        {
            // A null lease: the published object never expires, however long no call comes.
            return null;
        }
    }
}
