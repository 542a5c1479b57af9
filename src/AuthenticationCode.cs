/*
 * Server control that renders a clickable captcha image and checks a user's answer against the
 * code held in session state. Most settings live in internal static fields, so the public
 * properties read and write values shared by every instance in the application domain rather than
 * per-control view state. Several setters clamp their input before storing it. The rendered image
 * points at AuthCodeImage.aspx, the path the designer registers in web.config, and a click reloads
 * it. AuthenticationCodeValidate uses up the session code on each real check and applies the
 * expiry and case settings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design.WebControls;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace SuperAuthenticationCode.ServerControl
{
    /// <summary>
    /// ParseChildren(true, "CodeFonts") makes the tag's inner elements fill the CodeFonts list
    /// instead of becoming child controls. The Designer attribute attaches the preview logic, which
    /// also maps the image path in web.config.
    /// </summary>
    [
    ToolboxData("<{0}:AuthenticationCode runat=\"server\"></{0}:AuthenticationCode>"),
    ParseChildren(true, "CodeFonts"), PersistChildren(false),
    Designer(typeof(AuthenticationCodeControlDesigner)),
    DefaultProperty("Height"),
    AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal),
    AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)
    ]
    public class AuthenticationCode : WebControl
    {
        /*---------------验证码属性-------------------*/

        //验证码包含字符数
        internal static int charNum = 4;

        //验证码图片宽度
        internal static int imageWidth = 200;

        //验证码图片高度
        internal static int imageHeight = 50;

        //验证码有效时间(单位：Second。注：设为零则永不过期)
        internal static int expireTime = 60;

        //验证码前景（字符）填充色彩模式
        internal static ForeColorFillingMode codeStringFillingMode = ForeColorFillingMode.RANDOM_COLOR;

        //验证码前景（字符）不透明度
        internal static int stringOpacity = 100;

        //验证码字符集组成
        internal static CharacterContentField contentField = CharacterContentField.DIGIT_AND_LETTER;

        //验证码字体样式
        internal static FontMode codeFontMode = FontMode.FONT_FREE;

        //验证码字符尺寸变化模式
        internal static FontSizeMode codeFontSizeMode = FontSizeMode.SIZE_FIXED;

        //验证码图片噪化且涉及背景色、字体色配色模式 
        internal static NoisyRate noiseMode = NoisyRate.MIDDLE_NOISY;

        //是否动态生成验证码背景
        internal static bool isBackgroundDynamic = false;

        //是否动态生成验证码字符颜色及字体
        internal static bool isForegroundDynamic = false;

        //校验验证码时是否区分大小写
        internal static bool isCaseSensitive = false;

        //是否允许图像字符扭曲形变
        internal static bool allowDistortion = true;

        //是否允许图像字符旋转形变
        internal static bool allowCharRotation = true;

        /// <summary>
        /// Backs BackColor. Like the other static settings it is one value for every instance, so
        /// setting it on one control changes it for all of them.
        /// </summary>
        internal static Color backgroundColor = Color.White;

        /// <summary>
        /// Backs ForeColor, which by its description only takes effect when CodeColorMode is
        /// PURE_COLOR.
        /// </summary>
        internal static Color foregroundColor = Color.Black;

        //验证码图片Tooltip
        internal static string tooltip = "点击刷新验证码";

        /*---------------终 验证码属性-------------------*/

        //验证码图片宽度
        [Description("验证码控件宽度。")]
        public override Unit Width
        {
            // Rewrites base.Width from the static imageWidth on every read, so the reported width
            // is in pixels and reflects the last value set through any instance.
            get
            {
                base.Width = Unit.Pixel(imageWidth);
                return base.Width;
            }
            set
            {
                // Non-positive input becomes 0px. Otherwise only the number is kept, so 50% and
                // 50px both give imageWidth 50, which the getter then reports as 50px;
                // Convert.ToInt32 rounds, so 120.6 becomes 121.
                base.Width = (Convert.ToInt32(value.Value) <= 0) ? Unit.Pixel(0) : value;
                imageWidth = Convert.ToInt32(base.Width.Value);
            }
        }

        //验证码图片高度
        [Description("验证码控件高度。")]
        public override Unit Height
        {
            // Same scheme as Width: rebuilt from imageHeight as a pixel Unit on each read.
            get
            {
                base.Height = Unit.Pixel(imageHeight);
                return base.Height;
            }
            set
            {
                // Non-positive heights become 0px, and other units lose their type: setting 40pt
                // stores imageHeight 40, which reads back as 40px.
                base.Height = (Convert.ToInt32(value.Value) <= 0) ? Unit.Pixel(0) : value;
                imageHeight = Convert.ToInt32(base.Height.Value);
            }
        }

        //验证码图片背景色设置
        [Description("验证码背景颜色。")]
        public override Color BackColor
        {
            // Returns the shared static color instead of the base view-state value, so this
            // setting is not kept per instance.
            get
            {
                return backgroundColor;
            }
            set
            {
                backgroundColor = value;
            }
        }

        //验证码图片验证字符颜色设置
        [Category("Appearance"), Description("验证码前景（字符）色彩填充模式。")]
        public ForeColorFillingMode CodeColorMode
        {
            get
            {
                return codeStringFillingMode;
            }
            set
            {
                codeStringFillingMode = value;
            }
        }

        //验证码图片验证字符颜色设置
        [Description("验证码前景（字符）颜色（仅在ForeColorFillingMode为“PURE_COLOR”时有效）。")]
        public override Color ForeColor
        {
            get
            {
                return foregroundColor;
            }
            set
            {
                foregroundColor = value;
            }
        }

        //验证码图片验证字符颜色填充不透明度设置
        [Category("Appearance"), Description("验证码前景（字符）填充不透明度（0%～100%）。")]
        public int CodeOpacity
        {
            get
            {
                return stringOpacity;
            }
            set
            {
                // Clamps to 0..100 in two steps: -20 becomes 0, 150 becomes 100, and 70 is kept.
                stringOpacity = value < 0 ? 0 : value;
                stringOpacity = stringOpacity > 100 ? 100 : stringOpacity;
            }
        }

        //验证码包含的字符数设置
        [Category("Appearance"), Description("验证码包含的字符数（1～10位）。")]
        public int CharNum
        {
            get
            {
                return charNum;
            }
            set
            {
                // Clamps to 1..10: 0 becomes 1, 12 becomes 10.
                charNum = value < 1 ? 1 : value;
                charNum = charNum > 10 ? 10 : charNum;
            }
        }

        //验证码字符集组成
        [Category("Appearance"), Description("验证码字符集组成。")]
        public CharacterContentField ContentField
        {
            set
            {
                contentField = value;
            }
            get
            {
                return contentField;
            }
        }

        //验证码字符字体变化模式
        [Category("Appearance"), Description("验证码字符字体变化模式。")]
        public FontMode CodeFontMode
        {
            set
            {
                codeFontMode = value;
            }
            get
            {
                return codeFontMode;
            }
        }

        //验证码字符尺寸变化模式
        [Category("Appearance"), Description("验证码字符尺寸变化模式。")]
        public FontSizeMode CodeFontSizeMode
        {
            set
            {
                codeFontSizeMode = value;
            }
            get
            {
                return codeFontSizeMode;
            }
        }

        //指定验证码字体由系统定制（不需用户定义，即用户不能编辑）
        [Browsable(false)]
        public override FontInfo Font
        {
            // Only a getter is declared and the property is hidden from the property grid, so
            // neither the grid nor markup can set a font here.
            get
            {
                return base.Font;
            }
        }

        //验证码限定字体集设置
        [Category("Appearance"), Description("验证码字符字体集（仅在FontMode为“FONT_LIMITED”时有效）。")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), PersistenceMode(PersistenceMode.InnerProperty)]
        public List<AuthenticationCodeFontArrayItem> CodeFonts
        {
            get
            {
                // Each instance creates its own list on first use and stores it in the static field
                // that the handler reads, so markup parsed again on every request replaces the
                // shared font items instead of adding to them, and no two requests add to one list.
                return (fonts == null) ? (codeFonts = fonts = new List<AuthenticationCodeFontArrayItem>()) : fonts;
            }
        }
        /// <summary>
        /// Per-instance list returned by CodeFonts; it stays null until that getter first runs.
        /// </summary>
        private List<AuthenticationCodeFontArrayItem> fonts;
        /// <summary>
        /// Points at the list of whichever instance most recently ran its CodeFonts getter for the
        /// first time. It is internal so other code in the assembly can read the configured fonts
        /// without a control reference.
        /// </summary>
        internal static List<AuthenticationCodeFontArrayItem> codeFonts;

        //验证码背景动态设置
        [Category("Appearance"), Description("验证码背景动态模式设定。")]
        public bool IsBackgroundDynamic
        {
            set
            {
                isBackgroundDynamic = value;
            }
            get
            {
                return isBackgroundDynamic;
            }
        }

        //验证码前景动态设置
        [Description("验证码前景动态模式设定。"), Category("Appearance")]
        public bool IsForegroundDynamic
        {
            set
            {
                isForegroundDynamic = value;
            }
            get
            {
                return isForegroundDynamic;
            }
        }

        //验证码有效时间设置
        [Category("Action"), Description("验证码的有效期（10～300秒；置零则永不过期）。")]
        public int ExpireTime
        {
            get
            {
                return expireTime;
            }
            set
            {
                // Zero passes through and means never expire. Any other value below 10, negatives
                // included, becomes 10, and values above 300 become 300: -3 gives 10, 5 gives 10,
                // 400 gives 300.
                expireTime = (value != 0 && value < 10) ? 10 : value;
                expireTime = expireTime > 300 ? 300 : expireTime;
            }
        }

        //验证码校验区分大小写设置
        [Category("Action"), Description("设置校验验证码时是否区分大小写（仅对英文字母有效）。")]
        public bool IsCaseSensitive
        {
            set
            {
                isCaseSensitive = value;
            }
            get
            {
                return isCaseSensitive;
            }
        }

        //验证码图片噪化级别设置
        [Category("Appearance"), Description("设置验证码图片的噪化程度。")]
        public NoisyRate NoiseMode
        {
            set
            {
                noiseMode = value;
            }
            get
            {
                return noiseMode;
            }
        }

        //验证码图片扭曲形变允许设置
        [Category("Appearance"), Description("设置是否对验证码图片中的字符进行扭曲形变。")]
        public bool AllowDistortion
        {
            set
            {
                allowDistortion = value;
            }
            get
            {
                return allowDistortion;
            }
        }

        //验证码图片字符能否旋转形变
        [Category("Appearance"), Description("设置是否对验证码图片中的字符进行旋转形变。")]
        public bool AllowCharRotation
        {
            set
            {
                allowCharRotation = value;
            }
            get
            {
                return allowCharRotation;
            }
        }

        //验证码图片Tooltip设置
        [Description("鼠标移过验证码图片时的提示。")]
        public override string ToolTip
        {
            // Stored statically, so it is also the alt text written in AddAttributesToRender for
            // every instance.
            get
            {
                return tooltip;
            }
            set
            {
                tooltip = value;
            }
        }

        /// <summary>
        /// Per-instance, unlike most settings here; the designer reads it through LivePreview to
        /// choose between the preview image and the placeholder.
        /// </summary>
        private bool livePreview = true;

        //验证码图片设计预览
        [Description("开启或关闭验证码图片设计时预览。")]
        public LivePreviewMode LivePreview
        {
            get
            {
                return livePreview ? LivePreviewMode.ON : LivePreviewMode.OFF;
            }
            set
            {
                livePreview = value == LivePreviewMode.ON;
            }
        }

        //构造方法，指定服务器端渲染HTML标签类别
        public AuthenticationCode(): base(HtmlTextWriterTag.Img) { }

        //对发送到浏览器的控件的属性进行更改
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Base attributes such as border and style are written first. The pointer cursor,
            // click handler, source and alt text are then added.
            base.AddAttributesToRender(writer);
            writer.AddStyleAttribute(HtmlTextWriterStyle.Cursor, "pointer");
            // Appending the current time in milliseconds as an id query gives each click a
            // distinct URL, so the browser fetches a new image instead of reusing a cached one.
            writer.AddAttribute("onclick", "this.src='AuthCodeImage.aspx?id='+new Date().getTime()");
            // This relative path must match the one the designer maps to AuthenticationCodeHandler
            // in web.config; change both together.
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "AuthCodeImage.aspx");
            writer.AddAttribute("alt", ToolTip);
        }

        //验证码校验
        public bool AuthenticationCodeValidate(string userInput)
        {
            // The generation time and the code come from the current session under the keys
            // AuthCodeGenerateTime and AuthenticationCode. This method only reads and removes
            // them.
            object storedTime = HttpContext.Current.Session["AuthCodeGenerateTime"];
            // A missing timestamp or null input fails at once and leaves both session entries in
            // place.
            if (storedTime == null || userInput == null)
                return false;
            // Age of the code measured with local DateTime.Now; the cast expects the stored
            // session value to be a DateTime.
            TimeSpan time = DateTime.Now - (DateTime)storedTime;
            string authCode = (string)HttpContext.Current.Session["AuthenticationCode"];
            // A missing code also fails before the removal below, so the timestamp stays.
            if (authCode == null)
                return false;

            //验证码仅可使用一次
            HttpContext.Current.Session.Remove("AuthenticationCode");
            HttpContext.Current.Session.Remove("AuthCodeGenerateTime");

            // With expireTime 60, an answer after 75 seconds fails; with 0 the age is ignored.
            // Only the user input is trimmed, and the case-insensitive branch upper-cases both
            // sides, so a stored aB3x matches " AB3X ".
            if (expireTime != 0 && time.TotalSeconds > expireTime)
                return false;//超出验证时间范围
            else if (isCaseSensitive)
                return authCode.Equals(userInput.Trim());//区分大小写
            else
                return authCode.ToUpper().Equals(userInput.Trim().ToUpper());//不区分大小写
        }
    }
}
