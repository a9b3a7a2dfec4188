// StyleCop: suppress reason = "File has many public members.".
// StyleCop: suppress documentation reason = "File has undocumentated parameters/return value.".
// StyleCop: suppress readonly reason = "File uses constants which should not be readonly.".

using System.Runtime.InteropServices;

namespace POSLinkAdmin
{
	/// <summary>
	/// The object returns after handling a command.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("E6A17F6A-218A-4546-8595-B44BD58CE33F")]
	public class MultipleCommandsResponse
	{
		/// <summary>
		/// Response's code.
		/// </summary>
		public string ResponseCode { get; set; }

		/// <summary>
		/// Response's message.
		/// </summary>
		public string ResponseMessage { get; set; }

		/// <summary>
		/// A set of sub-responses, in sequence.
		/// </summary>
		public Response[] Responses { get; set; }

		/// <summary>
		/// Creates a MultipleCommandsResponse object.
		/// </summary>
		public MultipleCommandsResponse()
		{
			// Starts as an empty array rather than null, so callers can loop over Responses
			// without a null check.
			this.Responses = new Response[0];
		}
	}
}
