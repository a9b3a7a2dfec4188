namespace POSLinkAdmin
{
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization;

	/// <summary>
	/// The parameter object to send a command.
	/// </summary>
	[DataContract]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("19EB329B-234D-4DFD-B709-7799F16BE600")]
	public abstract class Request
	{
		/// <summary>
		/// Creates a Request object.
		/// </summary>
		protected Request()
		{
		}
	}
}
