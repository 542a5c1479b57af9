<%@ Page Language="C#" %>
<script runat="server">
    //校验用户输入的验证码
    protected void Check_Click(object sender, EventArgs e)
    {
        Result.Text = Code.AuthenticationCodeValidate(Input.Text) ? "验证码正确" : "验证码错误";
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>AuthenticationCode</title>
</head>
<body>
    <form runat="server">
        <sac:AuthenticationCode ID="Code" runat="server" CharNum="5" ContentField="DIGIT_AND_LETTER" CodeFontMode="FONT_LIMITED">
            <sac:AuthenticationCodeFontArrayItem AuthCodeFont="DejaVu Serif" />
        </sac:AuthenticationCode>
        <asp:TextBox ID="Input" runat="server" />
        <asp:Button ID="Check" runat="server" Text="校验" OnClick="Check_Click" />
        <asp:Label ID="Result" runat="server" />
    </form>
</body>
</html>
