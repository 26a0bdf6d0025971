<%@ Page Language="C#" Inherits="VmailMenu" %><?xml version="1.0" encoding="utf-8"?>
<vxml version="2.0" application="root.aspx">
  <form id="vmail_menu">
    <subdialog name="ext" src="vmail.aspx?func=CheckExt&amp;dn=<%: Request.Params["from"] %>" />
  </form>
</vxml>
