<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ContactusPage.aspx.cs" Inherits="NortaRo.ContactusPage" %>
<!DOCTYPE html>
<html>
<head>
	<title>Contact us</title>
	<style type="text/css">
		.show { display: block; }
		.hide { display: none; }
	</style>
</head>
<body>
	<form id="idContactForm" runat="server">
		<asp:Panel ID="formPanel" runat="server">
			<p>E-mail <input type="text" name="email" /></p>
			<p>First name <input type="text" name="firstname" /></p>
			<p>Last name <input type="text" name="lastname" /></p>
			<p>Phone <input type="text" name="phone" /></p>
			<p>Title <input type="text" name="title" /></p>
			<p>Company <input type="text" name="company" /></p>
			<p>Address <input type="text" name="address1" /></p>
			<p>Address (line 2) <input type="text" name="address2" /></p>
			<p>City <input type="text" name="city" /></p>
			<p>State <input type="text" name="state" /></p>
			<p>Zip <input type="text" name="zip" /></p>
			<p>Comment <textarea name="comment"></textarea></p>
			<p><input type="submit" value="Send" /></p>
		</asp:Panel>
		<asp:Panel ID="thanksPanel" runat="server">
			<p>Thank you for contacting us, we will be in touch.</p>
		</asp:Panel>
	</form>
</body>
</html>
