<%@ Page Language="C#" Inherits="SuperAuthenticationCode.ServerControl.AuthCodeImage" %>
