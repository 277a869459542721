/*
 * REST request: method, URI, headers and body.
 */
namespace GDK
{
	public struct G2REST_API_REQUEST_V1
	{
		public G2STRING_VL _method;
		public G2STRING_VL _uri;
		public G2REST_API_HEADERS _headers;
		public G2REST_API_BODY _body;
	}
}
