<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AddressesControl.ascx.cs" Inherits="FormPlugin_AffiliatePatient.AddressesControl" %>
<%@ Register Assembly="MediaFuture.Web" Namespace="MediaFuture.Web.FormInput" TagPrefix="fi" %>
<asp:Repeater ID="rptAddresses" runat="server">
    <ItemTemplate>
        <div class="address">
            <fi:FormInputField ID="fldType" runat="server" Label="Type">
                <asp:TextBox ID="txtType" runat="server" Text='<%# ((string[])Container.DataItem)[1] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldStreet1" runat="server" Label="Street">
                <asp:TextBox ID="txtStreet1" runat="server" Text='<%# ((string[])Container.DataItem)[2] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldStreet2" runat="server" Label="Street, line 2">
                <asp:TextBox ID="txtStreet2" runat="server" Text='<%# ((string[])Container.DataItem)[3] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldCity" runat="server" Label="City">
                <asp:TextBox ID="txtCity" runat="server" Text='<%# ((string[])Container.DataItem)[4] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldState" runat="server" Label="State">
                <asp:TextBox ID="txtState" runat="server" Text='<%# ((string[])Container.DataItem)[5] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldPostalCode" runat="server" Label="Postal code">
                <asp:TextBox ID="txtPostalCode" runat="server" Text='<%# ((string[])Container.DataItem)[6] %>' />
            </fi:FormInputField>
            <fi:FormInputField ID="fldCountry" runat="server" Label="Country">
                <asp:TextBox ID="txtCountry" runat="server" Text='<%# ((string[])Container.DataItem)[7] %>' />
            </fi:FormInputField>
            <asp:CheckBox ID="chkRemove" runat="server" Text="Remove" Visible='<%# ((string[])Container.DataItem)[0] != "0" %>' />
        </div>
    </ItemTemplate>
</asp:Repeater>
