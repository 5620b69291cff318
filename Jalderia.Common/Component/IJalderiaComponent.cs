namespace Jalderia.Common
{
    /// <summary>
    /// A component of a computer.
    /// </summary>
    public interface IJalderiaComponent
    {
        /// <summary>
        /// The flag this component is known by in its manager's ComponentMask.
        /// </summary>
        JalderiaComponentFlag ComponentFlag { get; }
    }

    /// <summary>
    /// Holds the components of a computer.
    /// </summary>
    public interface IJalderiaComponentManager
    {
        /// <summary>
        /// JalderiaComponent treats a null result as the component being unavailable and throws.
        /// </summary>
        IJalderiaComponent GetComponent(JalderiaComponentFlag componentFlag);

        /// <summary>
        /// The flags of the components the manager holds.
        /// </summary>
        JalderiaComponentFlag ComponentMask { get; }
    }
}
