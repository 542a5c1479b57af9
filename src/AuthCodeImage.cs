using System;
using System.Drawing;
using System.Web.UI;

namespace SuperAuthenticationCode.ServerControl
{
	/// <summary>
	/// Page to convert AuthCode into Image.
	/// </summary>
	public class AuthCodeImage : Page
	{
		/// <summary>
		/// Delegates the whole response to AuthenticationCodeHandler, so the page itself renders no
		/// markup.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
			AuthenticationCodeHandler ach = new AuthenticationCodeHandler();
			// Passes the current request context so the handler writes into this response.
			ach.ProcessRequest(this.Context);
		}	
	}
}
