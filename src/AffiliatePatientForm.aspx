<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="AffiliatePatientForm.aspx.cs" Inherits="FormPlugin_AffiliatePatient.AffiliatePatientForm" %>
<%@ Register Assembly="MediaFuture.Web" Namespace="MediaFuture.Web.FormInput" TagPrefix="fi" %>
<%@ Register Assembly="AjaxControlToolkit" Namespace="AjaxControlToolkit" TagPrefix="ajaxToolkit" %>
<%@ Register Src="PhoneNumbersControl.ascx" TagName="PhoneNumbersControl" TagPrefix="uc" %>
<%@ Register Src="AddressesControl.ascx" TagName="AddressesControl" TagPrefix="uc" %>
<!DOCTYPE html>
<html>
<head>
    <title>Affiliate Patient Form</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:ScriptManagerProxy ID="ScriptManagerProxy1" runat="server" />
        <div class="buttons">
            <asp:Button ID="btnSubmit" runat="server" Text="Save" OnClick="btnSubmit_Click" />
            <asp:Button ID="btnEdit" runat="server" Text="Edit" OnClick="btnEdit_Click" />
            <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
        </div>
        <asp:Panel ID="pnlRead" runat="server">
            <div><span class="label">Site</span> <asp:Label ID="lblSiteName" runat="server" /></div>
            <div><span class="label">Patient ID</span> <asp:Label ID="lblVisibleID" runat="server" /></div>
            <div><span class="label">First name</span> <asp:Label ID="lblFirstName" runat="server" /></div>
            <div><span class="label">Last name</span> <asp:Label ID="lblLastName" runat="server" /></div>
            <div><span class="label">Date of birth</span> <asp:Label ID="lblDateOfBirth" runat="server" /></div>
            <div><span class="label">Gender</span> <asp:Label ID="lblGender" runat="server" /></div>
            <div><span class="label">Email</span> <asp:Label ID="lblPatientEmail" runat="server" /></div>
            <div><span class="label">Employer</span> <asp:Label ID="lblEmployer" runat="server" /></div>
            <asp:ListView ID="lstvPhoneNumbers" runat="server">
                <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
                <ItemTemplate><div class="phone-number"><%# Eval("PhoneNumberType") %>: <%# Eval("Number") %></div></ItemTemplate>
            </asp:ListView>
            <asp:ListView ID="lstvAddresses" runat="server">
                <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
                <ItemTemplate><div class="address"><%# Eval("AddressType") %>: <%# Eval("Street1") %>, <%# Eval("Street2") %>, <%# Eval("City") %>, <%# Eval("State") %> <%# Eval("PostalCode") %>, <%# Eval("Country") %></div></ItemTemplate>
            </asp:ListView>
            <div><span class="label">Insurance carrier</span> <asp:Label ID="lblInsuranceCarrier" runat="server" /></div>
            <div><span class="label">Member ID</span> <asp:Label ID="lblInsuranceMemberID" runat="server" /></div>
            <div><span class="label">Group</span> <asp:Label ID="lblInsuranceGroup" runat="server" /></div>
            <div><span class="label">BIN</span> <asp:Label ID="lblInsuranceBin" runat="server" /></div>
            <div><span class="label">PCN</span> <asp:Label ID="lblInsurancePCN" runat="server" /></div>
            <div><span class="label">Insurance phone</span> <asp:Label ID="lblInsurancePhone" runat="server" /></div>
            <div><span class="label">Personal relationship code</span> <asp:Label ID="lblPersonalRelationshipCode" runat="server" /></div>
        </asp:Panel>
        <asp:Panel ID="pnlEdit" runat="server">
            <asp:Panel ID="pnlVerify" runat="server">
                <fi:FormInputField ID="fldSpecialty" runat="server" Label="Affiliate">
                    <asp:DropDownList ID="lstSpecialty" runat="server" DataTextField="Name" DataValueField="SpecialtyID" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldVisibleID" runat="server" Label="Patient ID">
                    <asp:TextBox ID="txtVisibleID" runat="server" />
                </fi:FormInputField>
                <asp:Button ID="btnVerify" runat="server" Text="Verify" OnClick="btnVerify_Click" />
            </asp:Panel>
            <asp:Panel ID="pnlVerified" runat="server">
                <fi:FormInputField ID="fldPatientAffiliate" runat="server" Label="Affiliate">
                    <asp:TextBox ID="txtPatientAffiliate" runat="server" ReadOnly="true" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldPatientVisibleID" runat="server" Label="Patient ID">
                    <asp:TextBox ID="txtPatientVisibleID" runat="server" ReadOnly="true" />
                </fi:FormInputField>
                <div id="fldlstSites" runat="server">
                <fi:FormInputField ID="fldSiteName" runat="server" Label="Site">
                    <asp:DropDownList ID="lstSites" runat="server" DataTextField="Name" DataValueField="SiteID" />
                </fi:FormInputField>
                </div>
                <fi:FormInputField ID="fldFirstName" runat="server" Label="First name">
                    <asp:TextBox ID="txtFirstName" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldLastName" runat="server" Label="Last name">
                    <asp:TextBox ID="txtLastName" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldDateOfBirth" runat="server" Label="Date of birth">
                    <asp:TextBox ID="txtDateOfBirthMonth" runat="server" MaxLength="2" />
                    <ajaxToolkit:TextBoxWatermarkExtender ID="txtDateOfBirthMonth_TextBoxWatermarkExtender" runat="server" TargetControlID="txtDateOfBirthMonth" WatermarkText="MM" />
                    <asp:TextBox ID="txtDateOfBirthDay" runat="server" MaxLength="2" />
                    <ajaxToolkit:TextBoxWatermarkExtender ID="txtDateOfBirthDay_TextBoxWatermarkExtender" runat="server" TargetControlID="txtDateOfBirthDay" WatermarkText="DD" />
                    <asp:TextBox ID="txtDateOfBirthYear" runat="server" MaxLength="4" />
                    <ajaxToolkit:TextBoxWatermarkExtender ID="txtDateOfBirthYear_TextBoxWatermarkExtender" runat="server" TargetControlID="txtDateOfBirthYear" WatermarkText="YYYY" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldGender" runat="server" Label="Gender">
                    <asp:TextBox ID="txtGender" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldEmail" runat="server" Label="Email">
                    <asp:TextBox ID="txtEmail" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldEmployer" runat="server" Label="Employer">
                    <asp:TextBox ID="txtEmployer" runat="server" />
                </fi:FormInputField>
                <uc:PhoneNumbersControl ID="PhoneNumbersControl" runat="server" />
                <uc:AddressesControl ID="AddressesControl" runat="server" />
                <fi:FormInputField ID="fldInsuranceCarrier" runat="server" Label="Insurance carrier">
                    <asp:TextBox ID="txtInsuranceCarrier" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldInsuranceMemberID" runat="server" Label="Member ID">
                    <asp:TextBox ID="txtInsuranceMemberID" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldInsuranceGroup" runat="server" Label="Group">
                    <asp:TextBox ID="txtInsuranceGroup" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldInsuranceBin" runat="server" Label="BIN">
                    <asp:TextBox ID="txtInsuranceBin" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldInsurancePCN" runat="server" Label="PCN">
                    <asp:TextBox ID="txtInsurancePCN" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldInsurancePhone" runat="server" Label="Insurance phone">
                    <asp:TextBox ID="txtInsurancePhone" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldPersonalRelationshipCode" runat="server" Label="Personal relationship code">
                    <asp:TextBox ID="txtPersonalRelationshipCode" runat="server" />
                </fi:FormInputField>
            </asp:Panel>
            <asp:Panel ID="pnlReferral" runat="server">
                <fi:FormInputField ID="fldSReferralID" runat="server" Label="Referral ID">
                    <asp:TextBox ID="txtReferralID" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldSummary" runat="server" Label="Summary">
                    <asp:TextBox ID="txtSummary" runat="server" />
                </fi:FormInputField>
                <fi:FormInputField ID="fldUrgency" runat="server" Label="Urgency">
                    <asp:DropDownList ID="lstUrgency" runat="server">
                        <asp:ListItem Value="0" Text="--Choose an urgency--" />
                        <asp:ListItem Value="1" Text="Routine" />
                        <asp:ListItem Value="2" Text="Urgent" />
                        <asp:ListItem Value="3" Text="Emergency" />
                    </asp:DropDownList>
                </fi:FormInputField>
                <fi:FormInputField ID="fldBody" runat="server" Label="Details">
                    <asp:TextBox ID="txtBody" runat="server" TextMode="MultiLine" />
                    <ajaxToolkit:HtmlEditorExtender ID="heeBody" runat="server" TargetControlID="txtBody" />
                </fi:FormInputField>
            </asp:Panel>
        </asp:Panel>
    </form>
</body>
</html>
