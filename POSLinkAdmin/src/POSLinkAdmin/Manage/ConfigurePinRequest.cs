namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for ConfigurePin, all fields are required
    /// </summary>
    public class ConfigurePinRequest
    {
        /// <summary>
        /// <para>First: request IDLE and self-test </para>
        /// <para>Second: request for password</para>
        /// <para>Third: software update password </para>
        /// <para>Fourth: payment configuration password</para>
        /// </summary>
        public ConfigurePinType ConfigurePinType { get; set; }
    }
}
