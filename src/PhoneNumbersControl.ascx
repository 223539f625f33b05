<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="PhoneNumbersControl.ascx.cs" Inherits="FormPlugin_AffiliatePatient.PhoneNumbersControl" %>
<%@ Register Assembly="MediaFuture.Web" Namespace="MediaFuture.Web.FormInput" TagPrefix="fi" %>
<asp:Repeater ID="rptPhoneNumbers" runat="server">
    <ItemTemplate>
        <div class="phone-number">
            <fi:FormInputField ID="fldType" runat="server" Label="Type">
                <asp:TextBox ID="txtType" runat="server" Text='<%# ((string[])Container.DataItem)[1] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldNumber" runat="server" Label="Phone number">
                <asp:TextBox ID="txtNumber" runat="server" Text='<%# ((string[])Container.DataItem)[2] %>' />
            </fi:FormInputField>
            <asp:CheckBox ID="chkRemove" runat="server" Text="Remove" Visible='<%# ((string[])Container.DataItem)[0] != "0" %>' />
        </div>
    </ItemTemplate>
</asp:Repeater>
