/*
 * Option enumerations for the captcha control: font source, preview toggle, noise level, character
 * set, size variation, foreground fill and color saturation.
 */
namespace SuperAuthenticationCode.ServerControl
{
    //验证码限定字体集
    public enum FontMode
    {
        /// <summary>
        /// FONT_FREE is the control's default; by the CodeFonts description, FONT_LIMITED draws
        /// with that list.
        /// </summary>
        FONT_LIMITED, FONT_FREE
    }

    //设计是否开启设计预览
    public enum LivePreviewMode
    {
        ON,OFF
    }

    //验证码图片噪化级别
    public enum NoisyRate
    {
        HIGH_NOISY, MIDDLE_NOISY, LOW_NOISY, NONE
    }

    //验证码字符集组成
    public enum CharacterContentField
    {
        DIGIT_ONLY, LETTER_ONLY, DIGIT_AND_LETTER, CN_CHAR_ONLY, JP_CHAR_ONLY
    }

    //验证码字符尺寸变化模式
    public enum FontSizeMode
    {
        SIZE_FIXED, SIZE_VARY
    }

    //验证码前景色彩填充模式
    public enum ForeColorFillingMode
    {
        PURE_COLOR, RANDOM_COLOR, GRADIENT_COLOR
    }

    //验证码字符颜色饱和度级别
    public enum ColorSaturation
    {
        HIGH_SATURATION, NORMAL_SATURATION, LOW_SATURATION
    }
}
