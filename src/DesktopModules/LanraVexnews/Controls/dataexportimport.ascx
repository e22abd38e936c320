<%@ Control Language="C#" AutoEventWireup="true" Inherits="EvriRen.Modules.LanraVexNews.Controls.ExcelDataImport" %>
<%@ Register Assembly="System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" Namespace="System.Web.UI" TagPrefix="asp" %>
<asp:Literal ID="liTopAdminNavigation" runat="server" />
<asp:Panel ID="pnlMain" runat="server" CssClass="dataExportImport">
    <h2 class="mainTitle"><%= TopTitle %></h2>
    <asp:Literal ID="liAdminNavigation" runat="server" />
    <asp:UpdatePanel ID="upImport" runat="server" OnUnload="UpdatePanel_Unload">
        <Triggers>
            <asp:PostBackTrigger ControlID="btnXMLFileUpload" />
            <asp:PostBackTrigger ControlID="btnExcelFileUpload" />
            <asp:PostBackTrigger ControlID="btnDownloadExistingXML" />
            <asp:PostBackTrigger ControlID="btnDownloadExistingZIP" />
        </Triggers>
        <ContentTemplate>
            <asp:Panel ID="tblImportUploadHeader" runat="server" CssClass="sectionHeader">
                <h3><%= ImportXMLfile %></h3>
            </asp:Panel>
            <table id="tblImportModeSelect" runat="server" class="formTable">
                <tr>
                    <td>
                        <asp:RadioButtonList ID="rblImportModeSelect" runat="server" RepeatDirection="Horizontal" AutoPostBack="true" OnSelectedIndexChanged="rblImportModeSelect_SelectedIndexChanged">
                            <asp:ListItem Value="1" Text="Upload a file" />
                            <asp:ListItem Value="importxml" Text="Import an existing file" />
                        </asp:RadioButtonList>
                    </td>
                </tr>
            </table>
            <div id="tblUplaodXMLFile" runat="server" class="formSection">
                <p>XML file: <asp:FileUpload ID="fuXMLFileUpload" runat="server" /></p>
                <p>ZIP file with the files of the articles (optional): <asp:FileUpload ID="fuZipFileUpload" runat="server" /></p>
                <asp:Button ID="btnXMLFileUpload" runat="server" Text="Upload" CssClass="button" OnClick="btnXMLFileUpload_Click" />
            </div>
            <table id="tblImportExistingFile" runat="server" class="formTable">
                <tr>
                    <td>File:</td>
                    <td>
                        <asp:DropDownList ID="ddlImportXMLFile" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlImportXMLFile_SelectedIndexChanged" />
                        <asp:Button ID="btnDeleteExistingXML" runat="server" Text="Delete" CssClass="button" OnClick="btnDeleteExistingXML_Click" OnClientClick="return confirm('Delete the selected file?');" />
                        <asp:Button ID="btnDownloadExistingXML" runat="server" Text="Download XML" CssClass="button" CommandName="Download" OnCommand="btnDownloadExistingXML_Command" />
                        <asp:Button ID="btnDownloadExistingZIP" runat="server" Text="Download ZIP" CssClass="button" Visible="false" OnClick="btnDownloadExistingZIP_Click" />
                    </td>
                </tr>
            </table>
            <asp:Panel ID="tblImportFromExcelHeader" runat="server" CssClass="sectionHeader">
                <h3><%= ImportdatafromExcel %></h3>
            </asp:Panel>
            <div id="tblUploadExcelFile" runat="server" class="formSection">
                <p class="excelExample"><%= DownloadExcelExampleFile %></p>
                <p>Excel file (.xls, .xlsx) with a worksheet named "articles": <asp:FileUpload ID="fuExcelFileUpload" runat="server" /></p>
                <asp:Button ID="btnExcelFileUpload" runat="server" Text="Upload and scan" CssClass="button" OnClick="btnExcelFileUpload_Click" />
            </div>
            <table id="tblSelectAuthorAdCategory" runat="server" class="formTable">
                <tr>
                    <td>Category:</td>
                    <td>
                        <asp:DropDownList ID="ddlArticlesCategorySelect" runat="server" />
                        <asp:CheckBox ID="cbImportToExistingCategory" runat="server" Text="Import into the existing categories of the same names" />
                    </td>
                </tr>
                <tr>
                    <td>Role:</td>
                    <td><asp:DropDownList ID="ddlRoles" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlRoles_SelectedIndexChanged" /></td>
                </tr>
                <tr>
                    <td>Author:</td>
                    <td><asp:DropDownList ID="ddlAuthors" runat="server" /></td>
                </tr>
            </table>
            <div id="tblImportFromExistingFile" runat="server" class="formSection">
                <asp:Button ID="btnImportFromExistingXML" runat="server" Text="Import" CssClass="button" OnClick="btnImportFromXML_Click" />
            </div>
            <table id="tblImport" runat="server" class="formTable" visible="false">
                <tr id="trExcelScanMessage" runat="server">
                    <td>The file was scanned. Check the columns below, then import or cancel.</td>
                </tr>
                <tr>
                    <td>
                        <asp:Label ID="lblColumnsToImportTitle" runat="server" Text="Columns to import:" />
                        <asp:Literal ID="ltColumnsToImport" runat="server" />
                    </td>
                </tr>
                <tr>
                    <td>
                        <asp:Button ID="btnImportIntoNews" runat="server" Text="Import into news" CssClass="button" OnClick="btnImportIntoNews_Click" />
                        <asp:Button ID="btnCancelImport" runat="server" Text="Cancel import" CssClass="button" OnClick="btnCancelImport_Click" />
                    </td>
                </tr>
            </table>
            <div id="tblImportResults" runat="server" class="formSection">
                <asp:Label ID="lblImportMainMessage" runat="server" />
            </div>
            <asp:HiddenField ID="hfUploadedFile" runat="server" />
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="upImportOverlay" runat="server" AssociatedUpdatePanelID="upImport">
        <ProgressTemplate><div class="overlay">Importing, please wait...</div></ProgressTemplate>
    </asp:UpdateProgress>
    <asp:UpdatePanel ID="upExportData" runat="server" OnUnload="UpdatePanel_Unload">
        <ContentTemplate>
            <div class="sectionHeader">
                <h3><%= ExportdatatoXMLfile %></h3>
            </div>
            <table class="formTable">
                <tr>
                    <td><asp:Label ID="lblExportFileName" runat="server" Text="File name (without extension):" /></td>
                    <td><asp:TextBox ID="tbExportFileName" runat="server" Text="export" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblCreateZipWithData" runat="server" Text="Create a ZIP file with the articles' files:" /></td>
                    <td><asp:CheckBox ID="cbCreateZipFile" runat="server" /></td>
                </tr>
                <tr>
                    <td><asp:Label ID="lblExportAllCategories" runat="server" Text="Export all categories:" /></td>
                    <td>
                        <asp:CheckBox ID="cbExportAllCategories" runat="server" Checked="true" />
                        <asp:CheckBox ID="cbAutoAddCatChilds" runat="server" Text="Select child categories with their parent" />
                    </td>
                </tr>
            </table>
            <table id="tblSelectCategories" runat="server" class="formTable">
                <tr>
                    <td>
                        <asp:PlaceHolder ID="phDinamicTreeView" runat="server" />
                        <asp:CustomValidator ID="cvCategoriesTreeview" runat="server" Display="Dynamic" CssClass="NormalRed" ErrorMessage="Select at least one category." />
                    </td>
                </tr>
            </table>
            <table class="formTable">
                <tr>
                    <td><asp:Label ID="lblLimitPublishDate" runat="server" Text="Only articles published between:" /></td>
                    <td><asp:CheckBox ID="cbLimitPublishDate" runat="server" /></td>
                </tr>
                <tr>
                    <td>From:</td>
                    <td><div id="datePickerSearchFromDate" runat="server" class="input-group date"><asp:TextBox ID="tbSearchFromDate" runat="server" CssClass="form-control" /></div></td>
                </tr>
                <tr>
                    <td>To:</td>
                    <td><div id="datePickerSearchToDate" runat="server" class="input-group date"><asp:TextBox ID="tbSearchToDate" runat="server" CssClass="form-control" /></div></td>
                </tr>
            </table>
            <asp:Button ID="btnExportToXMLFile" runat="server" Text="Export" CssClass="button" OnClick="btnExportToXMLFile_Click" />
            <div class="formSection">
                <asp:Label ID="lblExportInfoMessage" runat="server" />
                <p><asp:Label ID="lblExportXMLMessage" runat="server" /> <asp:HyperLink ID="hlExportXMLMessage" runat="server" Text="Download the XML file" Visible="false" /></p>
                <p><asp:Label ID="lblExportZipMessage" runat="server" /> <asp:HyperLink ID="hlDownloadZipFile" runat="server" Text="Download the ZIP file" Visible="false" /></p>
            </div>
        </ContentTemplate>
    </asp:UpdatePanel>
    <asp:UpdateProgress ID="upExportOverlay" runat="server" AssociatedUpdatePanelID="upExportData">
        <ProgressTemplate><div class="overlay">Exporting, please wait...</div></ProgressTemplate>
    </asp:UpdateProgress>
</asp:Panel>
