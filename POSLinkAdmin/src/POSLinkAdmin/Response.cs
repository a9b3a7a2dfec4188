// StyleCop: suppress reason = "File has many public members.".
// StyleCop: suppress documentation reason = "File has undocumentated parameters/return value.".
// StyleCop: suppress readonly reason = "File uses constants which should not be readonly.".

using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace POSLinkAdmin
{
	/// <summary>
	/// This is the abstract class of responses, which provides the specific command's returning value.
	/// </summary>
	[DataContract(Name = "response")]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("109CA58C-C31F-425E-965C-3A48EC37312E")]
	public abstract class Response
	{
		/// <summary>
		/// The public properties and the serialization properties share these fields, so a value
		/// set through one is seen by the other.
		/// </summary>
		private string _responseCode;
		private string _responseMessage;

		/// <summary>
		/// Creates a Response object.
		/// </summary>
		protected Response()
		{
		}

		/// <summary>
		/// This is a field returned by the terminal which indicates the command finished successfully or not. If the returning value is 000000 or 000001, the command was processed successful: all other codes indicates failure.
		/// </summary>
		/// <remarks>
		/// The following value types:
		/// Type Name:	Description:					Possible Value:
		/// N(n1..3)*	Response  Codes (from host)		00 =  Approved
		/// 											All other values indicate a decline.
		/// </remarks>
		public string ResponseCode
		{
			get
			{
				return _responseCode;
			}
			set
			{
				_responseCode = value;
			}
		}

		/// <summary>
		/// This method only for serialization.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 1)]
		internal string responseCode
		{
			get
			{
				// Empty becomes null here. With EmitDefaultValue false, an empty code is then left
				// out of the JSON, the same as a null one.
				if (string.IsNullOrEmpty(_responseCode))
				{
					return null;
				}
				return _responseCode;
			}
			set
			{
				_responseCode = value;
			}
		}

		/// <summary>
		/// This information includes supplemental details about the response code and, where applicable, details about what caused the error resulting in the response.
		/// </summary>
		/// <remarks>
		/// The following value types:
		/// Type Name:	Description:					Possible Value:
		/// DBA			Response Test (from host)		See support note
		/// </remarks>
		public string ResponseMessage
		{
			get
			{
				return _responseMessage;
			}
			set
			{
				_responseMessage = value;
			}
		}

		/// <summary>
		/// This method only for serialization.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 2)]
		internal string responseMessage
		{
			get
			{
				// Same rule as responseCode: a null or empty message is omitted when serialized.
				if (string.IsNullOrEmpty(_responseMessage))
				{
					return null;
				}
				return _responseMessage;
			}
			set
			{
				_responseMessage = value;
			}
		}
	}
}
