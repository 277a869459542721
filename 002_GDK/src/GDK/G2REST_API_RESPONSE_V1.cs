/*
 * REST response: status string, headers and body.
 */
namespace GDK
{
	public struct G2REST_API_RESPONSE_V1
	{
		public G2STRING_VL _status;
		public G2REST_API_HEADERS _headers;
		public G2REST_API_BODY _body;
	}
}
