/*
 * Builds a verification-code image and returns the code text behind it. Random characters from a
 * configured set are painted on a foreground bitmap over a separately drawn noise background. The
 * foreground can be bent by a sine wave, and the layers are merged into one PNG or a looping
 * animated GIF. Every setting comes from static members of AuthenticationCode, including size,
 * character count, character set, noise level, fill mode and the dynamic and distortion flags.
 * Code characters come from a cryptographic generator, while colours, fonts, noise and placement
 * use a clock-seeded Random. ProcessRequest writes the image to the HTTP response and stores the
 * code and its time in session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Web;
using System.Web.SessionState;
using System.IO;
using System.Security.Cryptography;
using Gif.Components;

namespace SuperAuthenticationCode.ServerControl
{
    /// <summary>
    /// Implements IRequiresSessionState so ProcessRequest can write the code into Session, and
    /// IsReusable returns false so ASP.NET does not hand one instance to several requests.
    /// </summary>
    internal class AuthenticationCodeHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// 随机数生成实例
        /// </summary>
        private Random randomNum = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// 安全随机数生成实例（用于验证码字符）
        /// </summary>
        private static readonly RandomNumberGenerator secureRandom = RandomNumberGenerator.Create();

        /// <summary>
        /// 获取安全随机整数方法
        /// </summary>
        /// <param name="minValue">下限（包含）</param>
        /// <param name="maxValue">上限（不包含）</param>
        /// <returns>随机整数</returns>
        private int NextSecureNumber(int minValue, int maxValue)
        {
            // An empty or inverted range returns the lower bound instead of throwing, so (5, 5)
            // gives 5.
            if (maxValue <= minValue)
            {
                return minValue;
            }
            // Four random bytes become an unsigned 32-bit number, which is reduced modulo the span
            // and shifted by minValue; for (0, 10) a value of 1234567893 gives 1234567893 % 10 =
            // 3.
            byte[] buffer = new byte[4];
            secureRandom.GetBytes(buffer);
            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// 获取随机色彩方法
        /// </summary>
        /// <param name="saturationMode">色彩饱和度模式</param>
        /// <param name="opacity">色彩不透明度值</param>
        /// <returns>返回色彩对象</returns>
        private Color GetRandomColor(ColorSaturation saturationMode, int opacity)
        {
            // Hue is a whole degree 0-359, and saturation and intensity are percentages whose
            // ranges depend on the mode; an unknown mode leaves both at 0, which ColorFromHsiToRgb
            // turns into black.
            int h = randomNum.Next(0, 360), s = 0, i = 0;
            switch (saturationMode)
            {
                case ColorSaturation.HIGH_SATURATION:
                    s = randomNum.Next(80, 101);
                    i = randomNum.Next(0, 101);
                    break;
                case ColorSaturation.NORMAL_SATURATION:
                    s = randomNum.Next(40, 61);
                    i = randomNum.Next(30, 101);
                    break;
                case ColorSaturation.LOW_SATURATION:
                    s = randomNum.Next(0, 31);
                    i = randomNum.Next(20, 101);
                    break;
                default:
                    break;
            }
            // Opacity is a percentage scaled to an alpha of 0-255 and truncated, so 50 gives 127
            // (127.5 cut down).
            return Color.FromArgb((int)(opacity / 100d * 255), this.ColorFromHsiToRgb(h, s, i));
        }

        /// <summary>
        /// Color转换方法
        /// </summary>     
        /// <param name="h">h值</param>
        /// <param name="s">s值</param>
        /// <param name="i">i值</param>
        /// <returns>RGB色彩对象</returns>
        private Color ColorFromHsiToRgb(int h, int s, int i)
        {
            // All three inputs are normalised to 0..1 before the sector arithmetic.
            double H = (double)h / 360;
            double S = (double)s / 100;
            double I = (double)i / 100;
            double r, g, b;
            //如果饱和度为0
            if (s == 0)
            {
                // With no saturation every channel equals the intensity, giving a grey.
                r = I;
                g = r;
                b = r;
            }
            else
            {
                // H*6 picks one of six hue sectors, and the fractional part (v - v1) is the
                // position inside that sector; a full turn of exactly 6 wraps back to sector 0.
                double v = H * 6;
                if (H * 6 == 6) { v = 0; }
                double v1 = (int)v;
                double v2 = I * (1 - S);
                double v3 = I * (1 - S * (v - v1));
                double v4 = I * (1 - S * (1 - (v - v1)));
                if (v1 == 0) { r = I; g = v4; b = v2; }
                else if (v1 == 1) { r = v3; g = I; b = v2; }
                else if (v1 == 2) { r = v2; g = I; b = v4; }
                else if (v1 == 3) { r = v2; g = v3; b = I; }
                else if (v1 == 4) { r = v4; g = v2; b = I; }
                else { r = I; g = v2; b = v3; }
            }
            // Every channel lies in 0..1, so scaling by 255 stays in range, and Convert.ToInt32
            // rounds halves to even; the 0.5 above becomes 127.5 and then 128, giving (128, 255,
            // 0).
            return Color.FromArgb(Convert.ToInt32(r * 255), Convert.ToInt32(g * 255), Convert.ToInt32(b * 255));
        }

        /// <summary>
        /// 验证码生成方法
        /// </summary>   
        /// <returns>验证码字符数组</returns>
        public string[] AuthenticationCodeGenerate()
        {
            // The GB2312 encoding is used only by the CN_CHAR_ONLY case, to turn two random bytes
            // into one Chinese character.
            Encoding chineseEncoding = Encoding.GetEncoding("gb2312");

            string[] letterArray = {"A", "B", "C", "D", "E","F", "G", "H", "I", "J",
                                    "K", "L", "M", "N", "O","P", "Q", "R", "S", "T",
                                    "U", "V", "W", "X", "Y","Z", "a", "b", "c", "d",
                                    "e", "f", "g", "h", "i","j", "k", "l", "m", "n",
                                    "o", "p", "q", "r", "s","t", "u", "v", "w", "x",
                                    "y", "z"};

            // This set has digits 2-9 and letters only; 0, 1, C, I, O, S, Z, c, l, o, s and z are
            // left out, unlike in letterArray.
            string[] digitAndLetterArray = { "2", "3", "4", "5", "6", "7", "8", "9",
                                             "A", "B", "D", "E", "F", "G", "H", "J",
                                             "K", "L", "M", "N", "P", "Q", "R", "T",
                                             "U", "V", "W", "X", "Y", "a", "b", "d",
                                             "e", "f", "g", "h", "i", "j", "k", "m",
                                             "n", "p", "q", "r", "t", "u", "v", "w",
                                             "x", "y"};

            string[] JPCharsArray = { "あ", "い", "う", "え", "お","か", "き", "く", "け", "こ",
                                      "さ", "し", "す", "せ", "そ","た", "ち", "つ", "て", "と",
                                      "な", "に", "ぬ", "ね", "の","は", "ひ", "ふ", "ほ", "ま",
                                      "み", "む", "め", "も", "や","ゆ", "よ", "ら", "り", "る",
                                      "れ", "ろ", "わ", "を", "ん","ア", "イ", "ウ", "エ", "オ",
                                      "カ", "キ", "コ", "サ", "シ","ス", "セ", "ソ", "タ", "チ",
                                      "ツ", "テ", "ト", "ナ", "ニ","ヌ", "ネ", "ノ", "ハ", "ヒ",
                                      "フ", "ホ", "マ", "ミ", "ム","メ", "モ", "ヤ", "ユ", "ヨ",
                                      "ラ", "リ", "ル", "レ", "ロ","ワ", "ヲ", "ン", "が", "ぎ",
                                      "ぐ", "げ", "ご", "ざ", "じ","ず", "ぜ", "ぞ", "だ", "ぢ",
                                      "づ", "で", "ど", "ば", "び","ぶ", "ぼ", "ぱ", "ぴ", "ぷ",
                                      "ぽ", "ガ", "ギ", "ゴ", "ザ","ジ", "ズ", "ゼ", "ゾ", "ダ",
                                      "ヂ", "ヅ", "デ", "ド", "バ","ビ", "ブ", "ボ", "パ", "ピ",
                                      "プ", "ポ"};

            // One entry per character; the entries are joined later into the code string kept in
            // session.
            string[] resultCharArray = new string[AuthenticationCode.charNum];

            // Each position is drawn on its own, so a character can repeat within one code.
            for (int i = 0; i < AuthenticationCode.charNum; i++)
            {
                switch (AuthenticationCode.contentField)
                {
                    case CharacterContentField.DIGIT_ONLY:
                        // A digit is chosen directly as a number 0-9 and turned into text, with no
                        // lookup array.
                        resultCharArray[i] = this.NextSecureNumber(0, 10).ToString();
                        break;
                    case CharacterContentField.LETTER_ONLY:
                        resultCharArray[i] = letterArray[this.NextSecureNumber(0, letterArray.Length)];
                        break;
                    case CharacterContentField.DIGIT_AND_LETTER:
                        resultCharArray[i] = digitAndLetterArray[this.NextSecureNumber(0, digitAndLetterArray.Length)];
                        break;
                    case CharacterContentField.JP_CHAR_ONLY:
                        resultCharArray[i] = JPCharsArray[this.NextSecureNumber(0, JPCharsArray.Length)];
                        break;
                    case CharacterContentField.CN_CHAR_ONLY:
                        //随机获取CHAR值域位于“B0A1-D7F9”的汉字
                        Byte firstByte = Convert.ToByte(this.NextSecureNumber(176, 216));
                        Byte secondByte;

                        // Lead bytes 176-215 are 0xB0-0xD7; rows before 0xD7 take trail bytes
                        // 161-254 (0xA1-0xFE), and the last row stops at 249 (0xF9), which matches
                        // the B0A1-D7F9 range named above.
                        if (firstByte == 215)
                        {
                            secondByte = Convert.ToByte(this.NextSecureNumber(161, 250));
                        }
                        else
                        {
                            secondByte = Convert.ToByte(this.NextSecureNumber(161, 255));
                        }

                        Byte[] bytes = new Byte[] { firstByte, secondByte };

                        // The two-byte GB2312 sequence decodes to a one-character string.
                        resultCharArray[i] = chineseEncoding.GetString(bytes);
                        break;
                    default:
                        break;
                }
            }

            return resultCharArray;
        }

        /// <summary>
        /// 绘制生成背景图像方法
        /// </summary>        
        /// <returns>背景图像位图实例</returns>
        public Bitmap DrawBackgroundImage()
        {
            //实例化图像输出流面板并绘制图形
            Bitmap bitmap = new Bitmap(AuthenticationCode.imageWidth, AuthenticationCode.imageHeight);
            // The canvas is filled with the configured background colour before any noise, so with
            // NoisyRate.NONE the background is a single flat colour.
            Graphics imageOutput = Graphics.FromImage(bitmap);
            imageOutput.Clear(AuthenticationCode.backgroundColor);
            //对图像进行抗锯齿处理
            imageOutput.SmoothingMode = SmoothingMode.AntiAlias;
            //绘制背景噪纹
            if (AuthenticationCode.noiseMode != NoisyRate.NONE)
            {
                //随机生成噪点、噪纹返回图像所在
                int noiseNum = (int)Math.Sqrt(AuthenticationCode.imageWidth * AuthenticationCode.imageHeight);
                // noiseNum is the square root of the pixel area. For 120x40 that is (int)69.28 =
                // 69 single-pixel dots, and the next loop runs while i < sqrt(69) ≈ 8.31, so 9
                // times.
                Pen designedPen;
                //绘制噪点
                for (int i = 0; i < noiseNum; i++)
                {
                    // Every noise mark gets its own low-saturation colour at 50-100% opacity; the
                    // pen is disposed right after the one mark it draws.
                    designedPen = new Pen(this.GetRandomColor(ColorSaturation.LOW_SATURATION, randomNum.Next(50, 101)), 0);
                    // Random.Next(n) returns 0..n-1, so every dot starts inside the bitmap.
                    imageOutput.DrawRectangle(designedPen, randomNum.Next(AuthenticationCode.imageWidth), randomNum.Next(AuthenticationCode.imageHeight), 1, 1);
                    designedPen.Dispose();
                }
                //绘制图像噪纹
                for (int i = 0; i < Math.Sqrt(noiseNum); i++)
                {
                    // Each pass draws one small ellipse of 2-4 px and one rectangle of 1-4 px with
                    // the same pen.
                    designedPen = new Pen(this.GetRandomColor(ColorSaturation.LOW_SATURATION, randomNum.Next(50, 101)), 0);
                    imageOutput.DrawEllipse(designedPen, randomNum.Next(AuthenticationCode.imageWidth), randomNum.Next(AuthenticationCode.imageHeight), randomNum.Next(2, 5), randomNum.Next(2, 5));
                    imageOutput.DrawRectangle(designedPen, randomNum.Next(AuthenticationCode.imageWidth), randomNum.Next(AuthenticationCode.imageHeight), randomNum.Next(1, 5), randomNum.Next(1, 5));
                    designedPen.Dispose();
                }

                //绘制干扰线
                if (AuthenticationCode.noiseMode != NoisyRate.LOW_NOISY)
                {
                    // Lines appear only at noise levels other than NONE and LOW_NOISY: 2 to 9 of
                    // them, end to end anywhere in the image, at 50-75% opacity.
                    int noisyLineNum = randomNum.Next(2, 10);
                    for (int j = 0; j < noisyLineNum; j++)
                    {
                        designedPen = new Pen(this.GetRandomColor(ColorSaturation.LOW_SATURATION, randomNum.Next(50, 76)), 0);
                        imageOutput.DrawLine(designedPen, randomNum.Next(bitmap.Width), randomNum.Next(bitmap.Height), randomNum.Next(bitmap.Width), randomNum.Next(bitmap.Height));
                        designedPen.Dispose();
                    }
                }
            }

            // Only the Graphics is released here; the bitmap goes to the caller, who must dispose
            // it.
            imageOutput.Dispose();
            return bitmap;
        }

        /// <summary>
        /// 绘制图像前景方法
        /// </summary>
        /// <param name="authCode">安全验证码字符数组</param>    
        /// <returns>前景图位图实例</returns>
        public Bitmap DrawForegroundImage(string[] authCode)
        {
            //获取当前环境可用的字体集合
            InstalledFontCollection installedFontCollection = new InstalledFontCollection();
            // The installed font families are listed on every call, used only by FONT_FREE, and
            // disposed at the end of the method.
            FontFamily[] fontFamilyArray = installedFontCollection.Families;
            int charFontSize = 0;
            Brush foreBrush = null;
            Font charFont = null;
            //实例化图像输出流面板
            Bitmap bitmap = new Bitmap(AuthenticationCode.imageWidth, AuthenticationCode.imageHeight);
            Graphics imageOutput = Graphics.FromImage(bitmap);
            SizeF charSize;

            //计算字符平均占用尺寸
            int charCellSize = 0;
            PointF drawPosition;
            // Reading Transform gives a copy of the untransformed matrix, which is put back after
            // each rotated character and disposed at the end.
            Matrix oldMatrix = imageOutput.Transform;

            //启用图像抗锯齿、字体高质量平滑处理
            imageOutput.SmoothingMode = SmoothingMode.AntiAlias;
            imageOutput.TextRenderingHint = TextRenderingHint.AntiAlias;

            //计算每个字符尺寸
            int charSizeMaxNum = 0;
            if (AuthenticationCode.imageWidth >= AuthenticationCode.imageHeight)
            {
                // Characters are laid out along the longer side. For example, 120x40 with 4
                // characters gives cellSize 30, max size min(30, 30) = 30, min size 18, and
                // halfCellSize 15 (half a cell, used to centre each character).
                charCellSize = AuthenticationCode.imageWidth / AuthenticationCode.charNum;
                charSizeMaxNum = (int)((AuthenticationCode.imageHeight * 0.75 < charCellSize) ? (AuthenticationCode.imageHeight * 0.75) : charCellSize);
            }
            else
            {
                // Tall images stack the characters top to bottom, so cells are cut from the height
                // and the size cap comes from the width.
                charCellSize = AuthenticationCode.imageHeight / AuthenticationCode.charNum;
                charSizeMaxNum = (int)((AuthenticationCode.imageWidth * 0.75 < charCellSize) ? (AuthenticationCode.imageWidth * 0.75) : charCellSize);
            }

            //最小字符尺寸（同时也是浮动的阈值）
            int charSizeMinNum = (int)(charSizeMaxNum * 0.6);
            int halfCellSize = charCellSize / 2;

            //填充安全验证字符串颜色笔刷
            switch (AuthenticationCode.codeStringFillingMode)
            {
                // PURE_COLOR makes one brush for all characters, and GRADIENT_COLOR makes one
                // gradient over the whole image between two vivid random colours at a random
                // angle. RANDOM_COLOR leaves foreBrush null here and builds a new brush for each
                // character inside the loop.
                case ForeColorFillingMode.PURE_COLOR: foreBrush = new SolidBrush(AuthenticationCode.foregroundColor);
                    break;
                case ForeColorFillingMode.GRADIENT_COLOR: foreBrush = new LinearGradientBrush(new Rectangle(0, 0, AuthenticationCode.imageWidth, AuthenticationCode.imageHeight), this.GetRandomColor(ColorSaturation.HIGH_SATURATION, AuthenticationCode.stringOpacity), this.GetRandomColor(ColorSaturation.HIGH_SATURATION, AuthenticationCode.stringOpacity), randomNum.Next(0, 360));
                    break;
            }

            //填充字符串
            for (int i = 0; i < AuthenticationCode.charNum; i++)
            {
                //随机字体大小微调
                switch (AuthenticationCode.codeFontSizeMode)
                {
                    case FontSizeMode.SIZE_FIXED:
                        charFontSize = charSizeMaxNum;
                        break;
                    case FontSizeMode.SIZE_VARY:
                        // The upper bound is exclusive, so with min 18 and max 30 a size of 18-29
                        // is chosen; if both are equal Random returns that value.
                        charFontSize = randomNum.Next(charSizeMinNum, charSizeMaxNum);
                        break;
                }

                //随机安全验证码字体
                switch (AuthenticationCode.codeFontMode)
                {
                    case FontMode.FONT_LIMITED:
                        // The list is read once, since a page request may store a new one meanwhile.
                        List<AuthenticationCodeFontArrayItem> codeFonts = AuthenticationCode.codeFonts;
                        // A null or empty font list falls back to the system default font instead
                        // of failing on the index.
                        if (codeFonts == null || codeFonts.Count == 0)
                        {
                            charFont = new Font(SystemFonts.DefaultFont.Name, charFontSize, FontStyle.Regular);
                        }
                        else
                        {
                            charFont = new Font(codeFonts[randomNum.Next(codeFonts.Count)].AuthCodeFont.Name, charFontSize, FontStyle.Regular);
                        }
                        break;
                    case FontMode.FONT_FREE:
                        FontFamily randomFontFamily;
                        do
                        {
                            // Families are drawn again until one supports the Regular style, since
                            // the Font below is always built with FontStyle.Regular.
                            randomFontFamily = fontFamilyArray[randomNum.Next(fontFamilyArray.Length)];
                        } while (!randomFontFamily.IsStyleAvailable(FontStyle.Regular)); //确保字体中存在字形
                        charFont = new Font(randomFontFamily.Name, charFontSize, FontStyle.Regular);
                        break;
                }

                //计算字符浮动幅度
                int charFloatRange = charFontSize / 5;

                //针对每单个字符进行颜色图样填充
                if (AuthenticationCode.codeStringFillingMode == ForeColorFillingMode.RANDOM_COLOR)
                {
                    // The brush from the previous character is released before a new random colour
                    // replaces it.
                    if (foreBrush != null)
                    {
                        foreBrush.Dispose();
                    }
                    // The per-character size also sets the jitter: charFloatRange is size / 5, so
                    // a 30-point character moves by -6..5 px on each axis when drawn.
                    foreBrush = new SolidBrush(this.GetRandomColor(ColorSaturation.HIGH_SATURATION, AuthenticationCode.stringOpacity));
                }

                //计算这一个字符占用尺寸
                charSize = imageOutput.MeasureString(authCode[i], charFont);

                //计算当前字符位置
                if (AuthenticationCode.imageWidth >= AuthenticationCode.imageHeight)
                {
                    // The anchor is the centre of cell i on the long axis and the middle of the
                    // short axis; for 120x40 with cell 30 it is (15 + 30i, 20). DrawString then
                    // centres the measured text box on it, plus the jitter.
                    drawPosition = new PointF(halfCellSize + i * charCellSize, AuthenticationCode.imageHeight / 2);
                }
                else
                {
                    // In vertical layout x stays at mid-width and y steps down one cell per
                    // character.
                    drawPosition = new PointF(AuthenticationCode.imageWidth / 2, halfCellSize + i * charCellSize);
                }

                //若为“方位相关”则进行随机角度旋转
                if (AuthenticationCode.allowCharRotation)
                {
                    Matrix newMatrix = new Matrix();
                    // Each character turns by -45..44 degrees around its own anchor, so it stays
                    // in its cell while rotating.
                    newMatrix.RotateAt(randomNum.Next(-45, 45), drawPosition, MatrixOrder.Append);
                    // Assigning Transform copies the matrix, so newMatrix can be disposed at once.
                    imageOutput.Transform = newMatrix;
                    newMatrix.Dispose();
                }

                //图像输出
                imageOutput.DrawString(authCode[i], charFont, foreBrush, drawPosition.X - charSize.Width / 2 + randomNum.Next(-charFloatRange, charFloatRange), drawPosition.Y - charSize.Height / 2 + randomNum.Next(-charFloatRange, charFloatRange));

                //若为“方位相关”则复位图像变幻矩阵
                if (AuthenticationCode.allowCharRotation)
                {
                    // The saved matrix is restored, so the rotation touches only this character
                    // and not the later ones or the noise lines.
                    imageOutput.Transform = oldMatrix;
                }
                // The font is rebuilt for each character, because size and family can change, and
                // so it is released each time.
                charFont.Dispose();
            }

            //前景是否增加噪线
            if (AuthenticationCode.noiseMode == NoisyRate.NONE)
            {
                // Foreground lines are added only when the background has no noise: 2 to 5 lines
                // from the left half to the right half, with pen width 0-2, where width 0 draws a
                // one-pixel line in GDI+.
                int lineCount = randomNum.Next(2, 6);
                Pen drawPen;
                for (int i = 0; i < lineCount; i++)
                {
                    //绘制噪纹
                    drawPen = new Pen(this.GetRandomColor(ColorSaturation.NORMAL_SATURATION, randomNum.Next(50, 101)), randomNum.Next(0, 3));
                    imageOutput.DrawLine(drawPen, randomNum.Next(bitmap.Width / 2), randomNum.Next(bitmap.Height), randomNum.Next(bitmap.Width / 2, bitmap.Width), randomNum.Next(bitmap.Height));
                    drawPen.Dispose();
                }
            }

            //释放绘制资源
            foreBrush.Dispose();
            oldMatrix.Dispose();
            imageOutput.Dispose();
            // The families from InstalledFontCollection are disposed one by one before the
            // collection itself.
            foreach (FontFamily fontFamily in fontFamilyArray)
            {
                fontFamily.Dispose();
            }
            installedFontCollection.Dispose();
            return bitmap;
        }

        /// <summary>
        /// 产生扭曲图片
        /// </summary>
        /// <param name="sourceImage">源图像位图实例</param>        
        /// <param name="distortionRate">扭曲扰动率</param>
        /// <param name="initialPhase">初始相角</param>
        /// <returns>扭曲图像</returns>
        public Bitmap DistortImage(Bitmap sourceImage, double distortionRate, double initialPhase)
        {
            //实例化图像输出流面板并计算尺寸
            Bitmap resultImage = new Bitmap(sourceImage.Width, sourceImage.Height);
            // The result is written pixel by pixel with SetPixel.
            Graphics imageOutput = Graphics.FromImage(resultImage);
            int shiftedIndex;

            //扭曲源图片
            if (AuthenticationCode.imageWidth >= AuthenticationCode.imageHeight)
            {
                //水平方向扭曲
                for (int i = 0; i < sourceImage.Width; i++)
                {
                    // Each column is shifted vertically by distortionRate * sin(i/10 + phase),
                    // truncated toward zero. With rate 3 and phase 0, column 16 has sin(1.6) ≈
                    // 0.9996, so j + 2.999 truncates to j + 2 and every pixel moves down two rows.
                    for (int j = 0; j < sourceImage.Height; j++)
                    {
                        Color oldColor = sourceImage.GetPixel(i, j);
                        shiftedIndex = (int)(distortionRate * Math.Sin(i / 10d + initialPhase) + j);
                        // Pixels pushed past the top or bottom edge are dropped, and spots no
                        // source pixel lands on stay as they were created in the new bitmap.
                        if (shiftedIndex >= 0 && shiftedIndex < sourceImage.Height)
                        {
                            resultImage.SetPixel(i, shiftedIndex, oldColor);
                        }
                    }
                }
            }
            else
            {
                //垂直方向扭曲
                for (int i = 0; i < sourceImage.Height; i++)
                {
                    for (int j = 0; j < sourceImage.Width; j++)
                    {
                        Color oldColor = sourceImage.GetPixel(j, i);
                        // The vertical case moves whole rows sideways, with the wave following the
                        // row index i.
                        shiftedIndex = (int)(distortionRate * Math.Sin(i / 10d + initialPhase) + j);
                        if (shiftedIndex >= 0 && shiftedIndex < sourceImage.Width)
                        {
                            resultImage.SetPixel(shiftedIndex, i, oldColor);
                        }
                    }
                }
            }

            imageOutput.Dispose();
            return resultImage;
        }

        /// <summary>
        /// 合并图像方法
        /// </summary>
        /// <param name="backgroundImage">背景图对象</param>
        /// <param name="foregroundImage">前景图对象</param>
        /// <returns>合并完成位图对象</returns>
        public Bitmap CombineImageLayers(Bitmap backgroundImage, Bitmap foregroundImage)
        {
            //创建合并图像的容器
            Bitmap outBitmap = new Bitmap(AuthenticationCode.imageWidth, AuthenticationCode.imageHeight);
            Graphics combineGraphics = Graphics.FromImage(outBitmap);
            //输出背景与前景图像
            combineGraphics.DrawImage(backgroundImage, 0, 0);
            // The foreground is drawn second, so the characters sit on top and its untouched
            // pixels show the background.
            combineGraphics.DrawImage(foregroundImage, 0, 0);
            combineGraphics.Dispose();

            return outBitmap;
        }

        /// <summary>
        /// 为运行态提供生成认证图片的方法
        /// </summary>
        /// <param name="imageStream">内存流对象</param>
        /// <returns>认证码字符串</returns>
        public string GenerateAuthenticationImage(MemoryStream imageStream)
        {
            // The code is generated once, so every GIF frame shows the same characters even when
            // the layers are redrawn.
            string[] authCodeArray = this.AuthenticationCodeGenerate();
            Bitmap backgroundImage = this.DrawBackgroundImage();
            Bitmap foregroundImage = this.DrawForegroundImage(authCodeArray);
            Bitmap resultImage;
            string authCodeString = null;
            //拼接认证码
            for (int i = 0; i < authCodeArray.Length; i++)
            {
                // Concatenating onto null treats it as empty, so any character gives the plain
                // joined text; with no characters the result stays null.
                authCodeString += authCodeArray[i].Trim();
            }

            //若前景或背景中含有动态成分则输出动态位图文件
            if (AuthenticationCode.isForegroundDynamic || AuthenticationCode.isBackgroundDynamic)
            {
                // Animation is used when either layer is dynamic; otherwise the else branch writes
                // one PNG.
                AnimatedGifEncoder gifEncoder = new AnimatedGifEncoder();
                gifEncoder.Start(imageStream);
                gifEncoder.SetRepeat(0);

                //针对扭曲参数设置帧动画效果
                if (AuthenticationCode.allowDistortion)
                {
                    gifEncoder.SetDelay(50);
                    // A random starting phase of π*k/10, with k from 0 to 19, is used for every
                    // frame when only the background moves.
                    Bitmap tempForegroundBitmap = this.DistortImage(foregroundImage, 3, Math.PI * randomNum.Next(0, 20) / 10);

                    //产生动态背景图像以及合并图像
                    for (int i = 0; i < 10; i++)
                    {
                        if (AuthenticationCode.isForegroundDynamic)
                        {
                            tempForegroundBitmap.Dispose();
                            // The phase steps by π/5, one tenth of a full sine period, over ten
                            // frames (0 to 1.8π), so the wave seems to travel through the
                            // characters.
                            tempForegroundBitmap = this.DistortImage(foregroundImage, 3, Math.PI * i / 5);
                        }

                        if (AuthenticationCode.isBackgroundDynamic)
                        {
                            backgroundImage.Dispose();
                            // A fresh background is drawn for each frame, so its noise changes
                            // from frame to frame.
                            backgroundImage = this.DrawBackgroundImage();
                        }

                        resultImage = this.CombineImageLayers(backgroundImage, tempForegroundBitmap);
                        gifEncoder.AddFrame(resultImage);
                        // Each merged frame is disposed once it has been given to the encoder; the
                        // layers are kept for the next frame.
                        resultImage.Dispose();
                    }
                    tempForegroundBitmap.Dispose();
                }
                else
                {
                    // Without distortion there are five slower frames. A dynamic foreground is
                    // redrawn with the same characters, but font, size, colour, rotation and
                    // jitter are drawn again.
                    gifEncoder.SetDelay(800);

                    //产生动态背景图像以及合并图像
                    for (int i = 0; i < 5; i++)
                    {
                        if (AuthenticationCode.isForegroundDynamic)
                        {
                            foregroundImage.Dispose();
                            foregroundImage = this.DrawForegroundImage(authCodeArray);
                        }

                        if (AuthenticationCode.isBackgroundDynamic)
                        {
                            backgroundImage.Dispose();
                            backgroundImage = this.DrawBackgroundImage();
                        }

                        resultImage = this.CombineImageLayers(backgroundImage, foregroundImage);
                        gifEncoder.AddFrame(resultImage);
                        resultImage.Dispose();
                    }
                }

                gifEncoder.Finish();
            }
            else
            {
                //若设置了扭曲参数则进行相应处理
                if (AuthenticationCode.allowDistortion)
                {
                    // The static output bends the foreground once with phase 0 and releases the
                    // straight copy it replaces.
                    Bitmap undistortedImage = foregroundImage;
                    foregroundImage = this.DistortImage(foregroundImage, 3, 0);
                    undistortedImage.Dispose();
                }

                //合并图像组件并输出静态png图像类型到内存流
                resultImage = this.CombineImageLayers(backgroundImage, foregroundImage);
                // The merged image is written to the caller's stream as PNG; the caller reads the
                // stream's bytes afterward.
                resultImage.Save(imageStream, ImageFormat.Png);
                resultImage.Dispose();
            }
            // These are the last background and foreground in use; any earlier versions replaced
            // in the frame loops were disposed as they were swapped out.
            backgroundImage.Dispose();
            foregroundImage.Dispose();

            return authCodeString;
        }

        /// <summary>
        /// 为设计时期提供生成认证图片的方法
        /// </summary>
        /// <param name="imageSavingPath">图像文件保存路径</param>
        public void GenerateDesignTimeAuthenticationImage(string imageSavingPath)
        {
            // Takes the same path as the static branch of GenerateAuthenticationImage, but saves
            // to a file and does not return the code.
            string[] authCodeArray = this.AuthenticationCodeGenerate();
            Bitmap backgroundImage = this.DrawBackgroundImage();
            Bitmap foregroundImage = this.DrawForegroundImage(authCodeArray);
            Bitmap resultImage;
            string authCodeString = null;
            //拼接认证码
            for (int i = 0; i < authCodeArray.Length; i++)
            {
                authCodeString += authCodeArray[i].Trim();
            }

            //若设置了扭曲参数则进行相应处理
            if (AuthenticationCode.allowDistortion)
            {
                Bitmap undistortedImage = foregroundImage;
                foregroundImage = this.DistortImage(foregroundImage, 3, 0);
                undistortedImage.Dispose();
            }

            //合并图像组件并输出静态png图像类型到文件
            resultImage = this.CombineImageLayers(backgroundImage, foregroundImage);
            // A PNG is written to the given path whatever the dynamic flags say, so no animation
            // is produced here.
            resultImage.Save(imageSavingPath, ImageFormat.Png);
            resultImage.Dispose();
            backgroundImage.Dispose();
            foregroundImage.Dispose();
        }

        #region IHttpHandler 成员
        /// <summary>
        /// 图像流请求
        /// </summary>
        /// <param name="webContext">Web环境上下文</param>
        public void ProcessRequest(HttpContext webContext)
        {
            //新建内存流对象用以保存图像文件流
            MemoryStream createdImageStream = new MemoryStream();

            //获取认证图像生成器并输出图像流
            string authCode = this.GenerateAuthenticationImage(createdImageStream);
            //向Session存储验证码与图片更新时间
            webContext.Session.Add("AuthenticationCode", authCode);
            // Session.Add replaces any earlier value, so only the latest code and its time are
            // kept for the session, and both are set before any image bytes are sent.
            webContext.Session.Add("AuthCodeGenerateTime", DateTime.Now);

            // Discards any content already buffered for this response, so the body holds only the
            // image.
            webContext.Response.ClearContent();
            // The content type follows the same dynamic-flag test that GenerateAuthenticationImage
            // uses to choose between GIF and PNG.
            webContext.Response.ContentType = (AuthenticationCode.isBackgroundDynamic || AuthenticationCode.isForegroundDynamic) ? "image/gif" : "image/png";

            //写出缓存
            webContext.Response.BinaryWrite(createdImageStream.ToArray());

            //释放资源
            createdImageStream.Close();
            // Response.End ends the request after the image bytes are written, so nothing more is
            // added to the body.
            webContext.Response.End();
        }

        /// <summary>
        /// Returning false keeps ASP.NET from pooling this handler, so the clock-seeded Random
        /// belongs to one request's instance.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
