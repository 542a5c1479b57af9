using System.Drawing;

namespace SuperAuthenticationCode.ServerControl
{
    /// <summary>
    /// CodeFonts 中的一项：FONT_LIMITED 模式下可供绘制验证码字符的字体。
    /// </summary>
    public class AuthenticationCodeFontArrayItem
    {
        //限定字体（标记中以字体名设置，如 AuthCodeFont="DejaVu Serif"）
        public Font AuthCodeFont { get; set; }
    }
}
