/*
 * Design-time support for the control. On load it makes sure web.config maps AuthCodeImage.aspx to
 * the image handler. It then renders either a freshly generated preview image from a local file or
 * a gray placeholder of the same size. Initialize must run before GetDesignTimeHtml, since it sets
 * the handler, file path and component reference the preview uses.
 */
using System;
using System.Web.UI.Design;
using System.Web.Configuration;

namespace SuperAuthenticationCode.ServerControl
{
    public class AuthenticationCodeControlDesigner : ControlDesigner
    {
        private AuthenticationCode componentRef;
        private AuthenticationCodeHandler authCodeImageHandler;
        private string designTimeAuthCodeImageSavingPath;

        //设计时初始化
        public override void Initialize(System.ComponentModel.IComponent component)
        {
            base.Initialize(component);

            //检查并修改WEB.CONFIG（加入自定义图像处理IHttpHandler处理程序）
            Boolean exist = false;
            // Opens the project's web.config through the design host. Existing handler paths are
            // compared case-insensitively, so the mapping is added only once.
            IWebApplication webApp = (IWebApplication)Component.Site.GetService(typeof(IWebApplication));
            System.Configuration.Configuration config = webApp.OpenWebConfiguration(false);
            HttpHandlersSection httpHandler = (HttpHandlersSection)config.GetSection("system.web/httpHandlers");
            foreach (HttpHandlerAction httpHandlerAction in httpHandler.Handlers)
            {
                if (httpHandlerAction.Path.ToUpper() == "AuthCodeImage.aspx".ToUpper())
                {
                    exist = true;
                    break;
                }
            }
            if (!exist)
            {
                // Maps the path for all verbs ("*") to AuthenticationCodeHandler with validate set
                // to false, then saves the file right away.
                httpHandler.Handlers.Add(new HttpHandlerAction("AuthCodeImage.aspx", "SuperAuthenticationCode.ServerControl.AuthenticationCodeHandler", "*", false));
                config.Save();
            }

            componentRef = (AuthenticationCode)component;
            authCodeImageHandler = new AuthenticationCodeHandler();
            // The preview image is written to the user's Internet cache folder and shown from
            // there by file path.
            designTimeAuthCodeImageSavingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache) + "\\DesignTimeAuthCodeImage.png";
            // Self-assignment pushes the pixel size held in the static fields into the control's
            // base Width and Height, so imageWidth 200 becomes Width 200px.
            componentRef.Width = componentRef.Width;
            componentRef.Height = componentRef.Height;
        }

        //开启设计时样式预览
        public override string GetDesignTimeHtml()
        {
            // The image is regenerated on every call, even when preview is off and the placeholder
            // is returned.
            authCodeImageHandler.GenerateDesignTimeAuthenticationImage(designTimeAuthCodeImageSavingPath);
            return componentRef.LivePreview == LivePreviewMode.ON ?
                "<img src=\"" + designTimeAuthCodeImageSavingPath +
                "\" style=\"width:" + componentRef.Width + "; height:" + componentRef.Height +
                "; border-width:" + componentRef.BorderWidth + "; border-style:" + componentRef.BorderStyle +
                "\" />" :
                GetEmptyDesignTimeHtml();
        }

        //空的设计预览HTML
        protected override string GetEmptyDesignTimeHtml()
        {
            return "<input type=\"text\" value=\"验证码图片\" style=\"width:" + componentRef.Width +
                "; height:" + componentRef.Height +
                "; background-color:#EFEFEF;border-width:1px;border-style:Dashed\" />";
        }
    }

}
