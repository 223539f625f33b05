<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Install.aspx.cs" Inherits="FormPlugin_AffiliatePatient.Install" %>
<!DOCTYPE html>
<html>
<head>
    <title>Install the Affiliate Patient Form</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>The Affiliate Patient Form is installed.</p>
    </form>
</body>
</html>
