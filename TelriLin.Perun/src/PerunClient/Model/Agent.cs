namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Stores information about agent.
    /// </summary>
    public class Agent
    {
        /// <summary>
        /// Agent identifier e.g. Hostname, GUID.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Flavour of installed machine.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Group of hosts.
        /// </summary>
        public string Profile { get; set; }
        /// <summary>
        /// Data center name.
        /// </summary>
        public string Region { get; set; }
        /// <summary>
        /// Host application identifier.
        /// </summary>
        public string Host { get; set; }
    }
}
