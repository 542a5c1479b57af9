/*
 * Drives the captcha control and its image handler inside a hand-built ASP.NET request, checking
 * the rendered markup, the image format written, the code kept in session and its validation. The
 * constructor resets the settings it touches and installs a fresh HttpContext with an in-process
 * session. Each RequestImage call replaces that context again, so session values read afterwards
 * belong to the latest image. Settings put on one control are seen by other control instances and
 * by the handler, which is why the fixture reuses one control and parallel runs are turned off.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;
using SuperAuthenticationCode.ServerControl;
using Xunit;

// 控件设置均为静态字段，测试不可并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperAuthenticationCode.ServerControl.Tests
{
    public class AuthenticationCodeTests
    {
        /// <summary>
        /// 收集响应正文的工作请求
        /// </summary>
        private class CapturingWorkerRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// Collects the bytes the response sends from memory, so RequestImage can return the
            /// image body after Flush.
            /// </summary>
            public readonly MemoryStream Body = new MemoryStream();

            /// <summary>
            /// The request targets AuthCodeImage.aspx at the application root, with the temp folder
            /// as the physical path and an empty query.
            /// </summary>
            public CapturingWorkerRequest() : base("/", Path.GetTempPath(), "AuthCodeImage.aspx", "", new StringWriter()) { }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }
        }

        /// <summary>
        /// xUnit builds a new class instance for each test, but the settings are static, so the
        /// constructor must reset them every time.
        /// </summary>
        private readonly AuthenticationCode control = new AuthenticationCode();

        //每个测试从默认设置与带会话的新请求开始
        public AuthenticationCodeTests()
        {
            control.CharNum = 4;
            control.ExpireTime = 60;
            control.IsCaseSensitive = false;
            control.IsBackgroundDynamic = false;
            control.IsForegroundDynamic = false;
            control.AllowDistortion = true;
            control.ContentField = CharacterContentField.DIGIT_AND_LETTER;
            control.CodeFontMode = FontMode.FONT_FREE;
            control.CodeFontSizeMode = FontSizeMode.SIZE_FIXED;
            control.CodeColorMode = ForeColorFillingMode.RANDOM_COLOR;
            // Fonts added by an earlier test would otherwise stay in the shared list.
            control.CodeFonts.Clear();
            // Gives tests that validate before requesting any image, such as the missing-code
            // case, an empty session rather than none.
            NewRequest();
        }

        private CapturingWorkerRequest NewRequest()
        {
            CapturingWorkerRequest workerRequest = new CapturingWorkerRequest();
            HttpContext context = new HttpContext(workerRequest);
            // A writable, cookie-mode, in-process session with a 20-minute timeout, marked new,
            // whose item collection starts empty.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test",
                new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // The control and handler read HttpContext.Current, and later reads of Response and
            // Session here go to this new request.
            HttpContext.Current = context;
            return workerRequest;
        }

        //像 web.config 那样按类型名创建处理程序并请求一张图片
        private byte[] RequestImage()
        {
            CapturingWorkerRequest workerRequest = NewRequest();
            // Passing nonPublic true lets Activator use a constructor that is not public; renaming
            // the handler class makes the lookup return null.
            Type handlerType = typeof(AuthenticationCode).Assembly.GetType("SuperAuthenticationCode.ServerControl.AuthenticationCodeHandler");
            IHttpHandler handler = (IHttpHandler)Activator.CreateInstance(handlerType, true);
            handler.ProcessRequest(HttpContext.Current);
            // Flush pushes buffered output through SendResponseFromMemory; without it, Body would
            // still be empty.
            HttpContext.Current.Response.Flush();
            return workerRequest.Body.ToArray();
        }

        private static string SessionCode
        {
            // The handler stores the generated code under this key, so it reads null before any
            // image has been requested.
            get { return (string)HttpContext.Current.Session["AuthenticationCode"]; }
        }

        [Fact]
        public void ControlRendersClickableImage()
        {
            control.ToolTip = "refresh";
            StringWriter html = new StringWriter();
            control.RenderControl(new HtmlTextWriter(html));

            Assert.StartsWith("<img", html.ToString());
            Assert.Contains("src=\"AuthCodeImage.aspx\"", html.ToString());
            // The onclick adds a timestamp so the browser fetches a new image; the quotes appear
            // HTML-encoded as &#39;.
            Assert.Contains("onclick=\"this.src=&#39;AuthCodeImage.aspx?id=&#39;+new Date().getTime()\"", html.ToString());
            Assert.Contains("alt=\"refresh\"", html.ToString());
        }

        [Fact]
        public void ImageRequestWritesPngAndKeepsCodeInSession()
        {
            control.CharNum = 6;
            byte[] body = RequestImage();

            Assert.Equal("image/png", HttpContext.Current.Response.ContentType);
            // Checks that the bytes really decode as PNG, not only that the content type says so.
            Assert.Equal(ImageFormat.Png.Guid, Image.FromStream(new MemoryStream(body)).RawFormat.Guid);
            Assert.Equal(6, SessionCode.Length);
            // The generation time is stored as a DateTime, and ten seconds leaves room for a slow
            // run.
            Assert.True(DateTime.Now - (DateTime)HttpContext.Current.Session["AuthCodeGenerateTime"] < TimeSpan.FromSeconds(10));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void DynamicLayerWritesAnimatedGif(bool distortion, bool foreground)
        {
            control.AllowDistortion = distortion;
            control.IsForegroundDynamic = foreground;
            control.IsBackgroundDynamic = !foreground;
            Image image = Image.FromStream(new MemoryStream(RequestImage()));

            Assert.Equal("image/gif", HttpContext.Current.Response.ContentType);
            // With distortion on (first row, moving background) ten frames are expected; without
            // it (second row, moving foreground) five are expected.
            Assert.Equal(distortion ? 10 : 5, image.GetFrameCount(FrameDimension.Time));
        }

        [Fact]
        public void LimitedFontPureColorAndVaryingSizeDraw()
        {
            control.CodeFontMode = FontMode.FONT_LIMITED;
            control.CodeFonts.Add(new AuthenticationCodeFontArrayItem { AuthCodeFont = new Font("DejaVu Serif", 10) });
            //每次请求重建控件时，标记中的字体项替换共享列表而不累积
            new AuthenticationCode().CodeFonts.Add(new AuthenticationCodeFontArrayItem { AuthCodeFont = new Font("DejaVu Serif", 10) });
            // One item after two Adds shows that the new control's Add replaced the shared list
            // instead of appending to it.
            Assert.Single(AuthenticationCode.codeFonts);
            control.CodeColorMode = ForeColorFillingMode.PURE_COLOR;
            control.CodeFontSizeMode = FontSizeMode.SIZE_VARY;

            // Only checks that a PNG comes out; the drawn pixels are not compared.
            Assert.Equal(ImageFormat.Png.Guid, Image.FromStream(new MemoryStream(RequestImage())).RawFormat.Guid);
        }

        [Fact]
        public void ValidateAcceptsTheShownCodeOnlyOnce()
        {
            RequestImage();
            string code = SessionCode;

            // Surrounding spaces and lower case still pass because case sensitivity is off. The
            // second call fails because a code is spent after one successful check.
            Assert.True(control.AuthenticationCodeValidate(" " + code.ToLower() + " "));
            Assert.False(control.AuthenticationCodeValidate(code));

            RequestImage();
            // A wrong answer also uses up the code, so the correct one right after it fails.
            Assert.False(control.AuthenticationCodeValidate(SessionCode + "x"));
            Assert.False(control.AuthenticationCodeValidate(SessionCode));
        }

        [Fact]
        public void ValidateRejectsMissingOrExpiredCode()
        {
            Assert.False(control.AuthenticationCodeValidate("ABCD"));

            RequestImage();
            // One second beyond the 60-second ExpireTime set in the constructor.
            HttpContext.Current.Session["AuthCodeGenerateTime"] = DateTime.Now.AddSeconds(-61);
            Assert.False(control.AuthenticationCodeValidate(SessionCode));

            // ExpireTime 0 turns expiry off, so even a day-old code is accepted.
            control.ExpireTime = 0;
            RequestImage();
            HttpContext.Current.Session["AuthCodeGenerateTime"] = DateTime.Now.AddDays(-1);
            Assert.True(control.AuthenticationCodeValidate(SessionCode));
        }

        [Fact]
        public void ValidateFollowsCaseSensitivity()
        {
            control.ContentField = CharacterContentField.LETTER_ONLY;
            control.IsCaseSensitive = true;
            RequestImage();
            string code = SessionCode;
            // Swaps the case of every character; LETTER_ONLY makes each one a letter with a case
            // to swap.
            string swapped = new string(code.Select(c => char.IsUpper(c) ? char.ToLower(c) : char.ToUpper(c)).ToArray());

            Assert.False(control.AuthenticationCodeValidate(swapped));
            // A new image is needed because the failed check above may have used up the code.
            RequestImage();
            Assert.True(control.AuthenticationCodeValidate(SessionCode));
        }

        [Fact]
        public void CharacterSetsFollowContentField()
        {
            AuthenticationCodeHandler handler = new AuthenticationCodeHandler();
            control.CharNum = 10;

            control.ContentField = CharacterContentField.DIGIT_ONLY;
            // AuthenticationCodeGenerate yields the code's characters as strings, checked one by
            // one against the chosen set.
            Assert.All(handler.AuthenticationCodeGenerate(), c => Assert.Matches("^[0-9]$", c));

            control.ContentField = CharacterContentField.CN_CHAR_ONLY;
            Encoding gb2312 = Encoding.GetEncoding("gb2312");
            Assert.All(handler.AuthenticationCodeGenerate(), c =>
            {
                byte[] bytes = gb2312.GetBytes(c);
                // Each character must be a two-byte GB2312 code whose lead byte is 0xB0 to 0xD7,
                // the level-one hanzi rows. Row 0xD7 ends at 0xF9, while the other rows run to
                // 0xFE.
                Assert.Equal(2, bytes.Length);
                Assert.InRange(bytes[0], 0xB0, 0xD7);
                Assert.InRange(bytes[1], 0xA1, bytes[0] == 0xD7 ? 0xF9 : 0xFE);
            });
        }

        [Fact]
        public void SettingsAreClamped()
        {
            // CharNum is held to 1 to 10, ExpireTime to 10 to 300 with 0 kept as is, and
            // CodeOpacity to 0 to 100.
            control.CharNum = 0;
            Assert.Equal(1, control.CharNum);
            control.CharNum = 11;
            Assert.Equal(10, control.CharNum);

            control.ExpireTime = 5;
            Assert.Equal(10, control.ExpireTime);
            control.ExpireTime = 301;
            Assert.Equal(300, control.ExpireTime);
            control.ExpireTime = 0;
            Assert.Equal(0, control.ExpireTime);

            control.CodeOpacity = -5;
            Assert.Equal(0, control.CodeOpacity);
            control.CodeOpacity = 150;
            Assert.Equal(100, control.CodeOpacity);
        }

        [Fact]
        public void DesignTimePreviewWritesPng()
        {
            string path = Path.Combine(Path.GetTempPath(), "DesignTimeAuthCodeImage.png");
            // Deleted first so that a file left by an earlier run cannot make the test pass.
            File.Delete(path);
            new AuthenticationCodeHandler().GenerateDesignTimeAuthenticationImage(path);

            // Disposing the image releases the lock Image.FromFile keeps on the file.
            using (Image image = Image.FromFile(path))
            {
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
            }
        }
    }
}
