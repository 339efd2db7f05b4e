/*
 * Exposes a string as ready-made HTML, written out without re-encoding.
 */
namespace StreamingAppGenericAPIAndControllers {
	using Microsoft.AspNetCore.Html;
	using System.Text.Encodings.Web;

	public class MvcHtmlString : HtmlString {
		public MvcHtmlString(string s) : base(s) {
		}
	}
}
