namespace PribeTro.Windows;

public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.1.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);

            return;
        case 2:
            this.NavHomeButton = ((System.Windows.Controls.Button)(target));

            this.NavHomeButton.Click += new System.Windows.RoutedEventHandler(this.NavHomeButton_Click);

            return;
        case 3:
            this.NavReportsButton = ((System.Windows.Controls.Button)(target));

            this.NavReportsButton.Click += new System.Windows.RoutedEventHandler(this.NavReportsButton_Click);

            return;
        case 4:
            this.PendingBadgeBorder = ((System.Windows.Controls.Border)(target));
            return;
        case 5:
            this.PendingBadgeText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 6:
            this.NavDevicesButton = ((System.Windows.Controls.Button)(target));

            this.NavDevicesButton.Click += new System.Windows.RoutedEventHandler(this.NavDevicesButton_Click);

            return;
        case 7:
            this.NavSettingsButton = ((System.Windows.Controls.Button)(target));

            this.NavSettingsButton.Click += new System.Windows.RoutedEventHandler(this.NavSettingsButton_Click);

            return;
        case 8:
            this.SidebarEngineDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 9:
            this.SidebarEngineStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 10:
            this.SidebarPhoneDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 11:
            this.SidebarPhoneStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 12:
            this.SidebarLicenseText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 13:
            this.SidebarStartEngineButton = ((System.Windows.Controls.Button)(target));

            this.SidebarStartEngineButton.Click += new System.Windows.RoutedEventHandler(this.StartEngineButton_Click);

            return;
        case 14:
            this.ThemeToggleButton = ((System.Windows.Controls.Button)(target));

            this.ThemeToggleButton.Click += new System.Windows.RoutedEventHandler(this.ThemeToggleButton_Click);

            return;
        case 15:
            this.ThemeToggleLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 16:
            this.ViewHome = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 17:
            this.GuidedWizardCard = ((System.Windows.Controls.Border)(target));
            return;
        case 18:
            this.WizardStepCounterText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 19:
            this.WizardTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 20:
            this.WizardSkipButton = ((System.Windows.Controls.Button)(target));

            this.WizardSkipButton.Click += new System.Windows.RoutedEventHandler(this.WizardSkipButton_Click);

            return;
        case 21:
            this.WizardProgressBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
        case 22:
            this.WizardStep1Panel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 23:
            this.WizardEngineDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 24:
            this.WizardEngineTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 25:
            this.WizardEngineDetailText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 26:
            this.WizardStartEngineButton = ((System.Windows.Controls.Button)(target));

            this.WizardStartEngineButton.Click += new System.Windows.RoutedEventHandler(this.StartEngineButton_Click);

            return;
        case 27:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardNextFromStep1_Click);

            return;
        case 28:
            this.WizardStep2Panel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 29:
            this.WizardApkQrFrame = ((System.Windows.Controls.Border)(target));
            return;
        case 30:
            this.WizardApkQrImage = ((System.Windows.Controls.Image)(target));
            return;
        case 31:
            this.WizardApkStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 32:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardBackToStep1_Click);

            return;
        case 33:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardNextFromStep2_Click);

            return;
        case 34:
            this.WizardStep3Panel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 35:
            this.WizardPairingQrImage = ((System.Windows.Controls.Image)(target));
            return;
        case 36:
            this.WizardPairingStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 37:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardBackToStep2_Click);

            return;
        case 38:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardNextFromStep3_Click);

            return;
        case 39:
            this.WizardStep4Panel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 40:
            this.WizardWatchStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 41:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshWatchStatusButton_Click);

            return;
        case 42:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardBackToStep3_Click);

            return;
        case 43:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WizardFinishButton_Click);

            return;
        case 44:
            this.DailyHomePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 45:
            this.HomeGreetingText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 46:
            this.HomeCardEngineText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 47:
            this.HomeCardEngineSub = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 48:
            this.HomeCardPhoneText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 49:
            this.HomeCardPhoneSub = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 50:
            this.HomeCardReportsText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 51:
            this.HomeCardReportsSub = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 52:
            this.HomeNextStepDescription = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 53:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.NavReportsButton_Click);

            return;
        case 54:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintPatientConsentPdfButton_Click);

            return;
        case 55:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenWizardButton_Click);

            return;
        case 56:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.NavDevicesButton_Click);

            return;
        case 57:
            this.ViewReports = ((System.Windows.Controls.Grid)(target));
            return;
        case 58:
            this.ExportAnalyticsXlsxButton = ((System.Windows.Controls.Button)(target));

            this.ExportAnalyticsXlsxButton.Click += new System.Windows.RoutedEventHandler(this.ExportAnalyticsXlsxButton_Click);

            return;
        case 59:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PullJobsButton_Click);

            return;
        case 60:
            this.SegPendingJobsButton = ((System.Windows.Controls.Button)(target));

            this.SegPendingJobsButton.Click += new System.Windows.RoutedEventHandler(this.SegPendingJobsButton_Click);

            return;
        case 61:
            this.SegDoneReportsButton = ((System.Windows.Controls.Button)(target));

            this.SegDoneReportsButton.Click += new System.Windows.RoutedEventHandler(this.SegDoneReportsButton_Click);

            return;
        case 62:
            this.ReportSearchPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 63:
            this.ReportSearchTextBox = ((System.Windows.Controls.TextBox)(target));

            this.ReportSearchTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ReportSearchTextBox_TextChanged);

            return;
        case 64:
            this.ReportSearchPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 65:
            this.ReportSearchClearButton = ((System.Windows.Controls.Button)(target));

            this.ReportSearchClearButton.Click += new System.Windows.RoutedEventHandler(this.ReportSearchClearButton_Click);

            return;
        case 66:
            this.ClientFilterPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 67:
            this.ResetClientFilterButton = ((System.Windows.Controls.Button)(target));

            this.ResetClientFilterButton.Click += new System.Windows.RoutedEventHandler(this.ResetClientFilterButton_Click);

            return;
        case 68:
            this.ClientFilterComboBox = ((System.Windows.Controls.ComboBox)(target));

            this.ClientFilterComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ClientFilterComboBox_SelectionChanged);

            return;
        case 69:
            this.ReportStatusFilterBar = ((System.Windows.Controls.Border)(target));
            return;
        case 70:
            this.FilterAllReportsButton = ((System.Windows.Controls.Button)(target));

            this.FilterAllReportsButton.Click += new System.Windows.RoutedEventHandler(this.FilterAllReportsButton_Click);

            return;
        case 71:
            this.FilterDraftReportsButton = ((System.Windows.Controls.Button)(target));

            this.FilterDraftReportsButton.Click += new System.Windows.RoutedEventHandler(this.FilterDraftReportsButton_Click);

            return;
        case 72:
            this.FilterApprovedReportsButton = ((System.Windows.Controls.Button)(target));

            this.FilterApprovedReportsButton.Click += new System.Windows.RoutedEventHandler(this.FilterApprovedReportsButton_Click);

            return;
        case 73:
            this.MasterListHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 74:
            this.PendingJobsListBox = ((System.Windows.Controls.ListBox)(target));

            this.PendingJobsListBox.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.PendingJobsListBox_PreviewMouseRightButtonDown);

            this.PendingJobsListBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PendingJobsListBox_SelectionChanged);

            return;
        case 75:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ProcessJobsDradeVioButton_Click);

            return;
        case 76:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteSelectedPendingJobsButton_Click);

            return;
        case 77:
            this.GeneratedReportsListBox = ((System.Windows.Controls.ListBox)(target));

            this.GeneratedReportsListBox.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.GeneratedReportsListBox_PreviewMouseRightButtonDown);

            this.GeneratedReportsListBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.GeneratedReportsListBox_SelectionChanged);

            return;
        case 78:
            this.ReportListContextMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
        case 79:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportPdfButton_Click);

            return;
        case 80:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportLetterheadDocxButton_Click);

            return;
        case 81:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportDocxButton_Click);

            return;
        case 82:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportPvsGdtButton_Click);

            return;
        case 83:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyReportButton_Click);

            return;
        case 84:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintReportButton_Click);

            return;
        case 85:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SendReportToPhoneButton_Click);

            return;
        case 86:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ApproveAndExportButton_Click);

            return;
        case 87:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteReportButton_Click);

            return;
        case 88:
            this.ReportEmptyStatePanel = ((System.Windows.Controls.Border)(target));
            return;
        case 89:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PullJobsButton_Click);

            return;
        case 90:
            this.MultiSelectionDetailPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 91:
            this.MultiSelectionBadgeText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 92:
            this.MultiSelectionTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 93:
            this.MultiSelectionPreviewText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 94:
            this.MultiSelectionReportActions = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 95:
            this.LongitudinalTemplateComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 96:
            this.CreateLongitudinalReportButton = ((System.Windows.Controls.Button)(target));

            this.CreateLongitudinalReportButton.Click += new System.Windows.RoutedEventHandler(this.CreateLongitudinalReportButton_Click);

            return;
        case 97:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SendReportToPhoneButton_Click);

            return;
        case 98:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteReportButton_Click);

            return;
        case 99:
            this.MultiSelectionJobActions = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 100:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ProcessJobsDradeVioButton_Click);

            return;
        case 101:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteSelectedPendingJobsButton_Click);

            return;
        case 102:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearListSelectionButton_Click);

            return;
        case 103:
            this.PendingJobDetailPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 104:
            this.PendingJobTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 105:
            this.PendingJobMetaText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 106:
            this.NomaTemplateComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 107:
            this.PreflightSummaryBox = ((System.Windows.Controls.Border)(target));
            return;
        case 108:
            this.PreflightSummaryText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 109:
            this.PreflightSupplementalNotesTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 110:
            this.GenerationProgressBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
        case 111:
            this.ProcessJobsButton = ((System.Windows.Controls.Button)(target));

            this.ProcessJobsButton.Click += new System.Windows.RoutedEventHandler(this.ProcessJobsDradeVioButton_Click);

            return;
        case 112:
            this.PreflightJobButton = ((System.Windows.Controls.Button)(target));

            this.PreflightJobButton.Click += new System.Windows.RoutedEventHandler(this.PreflightJobButton_Click);

            return;
        case 113:
            this.GeneratedReportDetailPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 114:
            this.ReportTitleHeaderText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 115:
            this.ReportMetaSubText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 116:
            this.QaPillBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 117:
            this.QaPillText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 118:
            this.ReportClientNameEditTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 119:
            this.ReportTitleEditTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 120:
            this.ApproverNameTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 121:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveReportBodyEditsButton_Click);

            return;
        case 122:
            this.QaGateStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 123:
            this.ShowCitationsCheckBox = ((System.Windows.Controls.CheckBox)(target));

            this.ShowCitationsCheckBox.Click += new System.Windows.RoutedEventHandler(this.ShowCitationsCheckBox_Click);

            return;
        case 124:
            this.SegReportPreviewButton = ((System.Windows.Controls.Button)(target));

            this.SegReportPreviewButton.Click += new System.Windows.RoutedEventHandler(this.SegReportPreviewButton_Click);

            return;
        case 125:
            this.SegReportEditButton = ((System.Windows.Controls.Button)(target));

            this.SegReportEditButton.Click += new System.Windows.RoutedEventHandler(this.SegReportEditButton_Click);

            return;
        case 126:
            this.SegReportProvenanceButton = ((System.Windows.Controls.Button)(target));

            this.SegReportProvenanceButton.Click += new System.Windows.RoutedEventHandler(this.SegReportProvenanceButton_Click);

            return;
        case 127:
            this.SegReportRawButton = ((System.Windows.Controls.Button)(target));

            this.SegReportRawButton.Click += new System.Windows.RoutedEventHandler(this.SegReportRawButton_Click);

            return;
        case 128:
            this.CompletenessBanner = ((System.Windows.Controls.Border)(target));
            return;
        case 129:
            this.CompletenessBannerText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 130:
            this.JumpToMissingSectionButton = ((System.Windows.Controls.Button)(target));

            this.JumpToMissingSectionButton.Click += new System.Windows.RoutedEventHandler(this.JumpToMissingSectionButton_Click);

            return;
        case 131:
            this.ReportMarkdownHost = ((System.Windows.Controls.Border)(target));
            return;
        case 132:
            this.ReportMarkdownViewer = ((System.Windows.Controls.FlowDocumentScrollViewer)(target));
            return;
        case 133:
            this.ReportBodyEditorTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 134:
            this.ReportRawTranscriptTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 135:
            this.ReportProvenancePanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 136:
            this.ProvenanceCoverageSummaryText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 137:
            this.ProvenanceSentenceListBox = ((System.Windows.Controls.ListBox)(target));

            this.ProvenanceSentenceListBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ProvenanceSentenceListBox_SelectionChanged);

            return;
        case 138:
            this.ProvenanceTranscriptTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 139:
            this.QuickReportTypeComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 140:
            this.GenerateAdditionalReportButton = ((System.Windows.Controls.Button)(target));

            this.GenerateAdditionalReportButton.Click += new System.Windows.RoutedEventHandler(this.GenerateAdditionalReportButton_Click);

            return;
        case 141:
            this.AdditionalReportProgressBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
        case 142:
            this.ReportActionsMenuButton = ((System.Windows.Controls.Button)(target));

            this.ReportActionsMenuButton.Click += new System.Windows.RoutedEventHandler(this.ReportActionsMenuButton_Click);

            return;
        case 143:
            this.ReportActionsContextMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
        case 144:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveReportBodyEditsButton_Click);

            return;
        case 145:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyReportButton_Click);

            return;
        case 146:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintReportButton_Click);

            return;
        case 147:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.SendReportToPhoneButton_Click);

            return;
        case 148:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteReportButton_Click);

            return;
        case 149:
            this.ReportExportMenuButton = ((System.Windows.Controls.Button)(target));

            this.ReportExportMenuButton.Click += new System.Windows.RoutedEventHandler(this.ReportExportMenuButton_Click);

            return;
        case 150:
            this.ReportExportContextMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
        case 151:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportLetterheadDocxButton_Click);

            return;
        case 152:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportPvsGdtButton_Click);

            return;
        case 153:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportPdfButton_Click);

            return;
        case 154:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportDocxButton_Click);

            return;
        case 155:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintReportButton_Click);

            return;
        case 156:

            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportAnalyticsXlsxButton_Click);

            return;
        case 157:
            this.ApproveAndExportButton = ((System.Windows.Controls.Button)(target));

            this.ApproveAndExportButton.Click += new System.Windows.RoutedEventHandler(this.ApproveAndExportButton_Click);

            return;
        case 158:
            this.ViewDevices = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 159:
            this.PhoneConnectionStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 160:
            this.PairedDevicesCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 161:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowPairQrOnDemand_Click);

            return;
        case 162:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ShowDownloadQrOnDemand_Click);

            return;
        case 163:
            this.DevicesQrPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 164:
            this.DevicesActiveQrImage = ((System.Windows.Controls.Image)(target));
            return;
        case 165:
            this.DevicesQrTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 166:
            this.DevicesQrHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 167:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RotateActiveDeviceQr_Click);

            return;
        case 168:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.HideDevicesQrPanel_Click);

            return;
        case 169:
            this.WatchStatusSummaryText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 170:
            this.WatchStatusDetailText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 171:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshWatchStatusButton_Click);

            return;
        case 172:
            this.LanInterfaceComboBox = ((System.Windows.Controls.ComboBox)(target));

            this.LanInterfaceComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.LanInterfaceComboBox_SelectionChanged);

            return;
        case 173:
            this.PairingPayloadTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 174:
            this.ApkDownloadUrlTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 175:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RevokePairedDevicesButton_Click);

            return;
        case 176:
            this.WatchPairEndpointTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 177:
            this.WatchPairCodeTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 178:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PairWatchAdbButton_Click);

            return;
        case 179:
            this.WatchConnectEndpointTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 180:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.InstallWatchApkAdbButton_Click);

            return;
        case 181:
            this.WatchAdbLogText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 182:
            this.ViewSettings = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 183:
            this.SetTabPracticeBtn = ((System.Windows.Controls.Button)(target));

            this.SetTabPracticeBtn.Click += new System.Windows.RoutedEventHandler(this.SetTabPracticeBtn_Click);

            return;
        case 184:
            this.SetTabLicenseBtn = ((System.Windows.Controls.Button)(target));

            this.SetTabLicenseBtn.Click += new System.Windows.RoutedEventHandler(this.SetTabLicenseBtn_Click);

            return;
        case 185:
            this.SetTabVaultBtn = ((System.Windows.Controls.Button)(target));

            this.SetTabVaultBtn.Click += new System.Windows.RoutedEventHandler(this.SetTabVaultBtn_Click);

            return;
        case 186:
            this.SettingsPracticePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 187:
            this.SettingsTherapistNameTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 188:
            this.SettingsModalityComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 189:
            this.SettingsAgeGroupComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 190:
            this.SettingsLanguageComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 191:
            this.SettingsDarkModeCheckBox = ((System.Windows.Controls.CheckBox)(target));

            this.SettingsDarkModeCheckBox.Click += new System.Windows.RoutedEventHandler(this.SettingsDarkModeCheckBox_Click);

            return;
        case 192:
            this.SettingsPracticeQualificationTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 193:
            this.SettingsPracticeLanrTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 194:
            this.SettingsPracticeAddressTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 195:
            this.SettingsPracticeContactTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 196:
            this.SettingsPracticeLogoTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 197:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowsePracticeLogoButton_Click);

            return;
        case 198:
            this.SettingsStyleProfileComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 199:
            this.SettingsPvsExchangeDirTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 200:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowsePvsExchangeDirButton_Click);

            return;
        case 201:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveSettingsButton_Click);

            return;
        case 202:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PrintPatientConsentPdfButton_Click);

            return;
        case 203:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.EnableAllReportTypesButton_Click);

            return;
        case 204:
            this.ReportTypesConfigListBox = ((System.Windows.Controls.ListBox)(target));
            return;
        case 205:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveReportTypesButton_Click);

            return;
        case 206:
            this.SettingsLicensePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 207:
            this.LicenseStatusBanner = ((System.Windows.Controls.Border)(target));
            return;
        case 208:
            this.LicenseStatusTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 209:
            this.LicenseStatusDetailText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 210:
            this.LicenseCustomerNameTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 211:
            this.LicenseCustomerEmailTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 212:
            this.SubscribePaddleButton = ((System.Windows.Controls.Button)(target));

            this.SubscribePaddleButton.Click += new System.Windows.RoutedEventHandler(this.SubscribePaddleButton_Click);

            return;
        case 213:
            this.CheckPaddleOrderButton = ((System.Windows.Controls.Button)(target));

            this.CheckPaddleOrderButton.Click += new System.Windows.RoutedEventHandler(this.CheckPaddleOrderButton_Click);

            return;
        case 214:
            this.LicenseActionMessageText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 215:
            this.LicenseTokenInputTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 216:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ActivateLicenseTokenButton_Click);

            return;
        case 217:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearLicenseTokenButton_Click);

            return;
        case 218:
            this.SettingsVaultPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 219:
            this.SecureFilePathTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 220:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BrowseSecureFileButton_Click);

            return;
        case 221:
            this.SecureFilePassphraseBox = ((System.Windows.Controls.PasswordBox)(target));
            return;
        case 222:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DecryptSecureFileButton_Click);

            return;
        case 223:
            this.DecryptedFileOutputTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 224:
            this.SettingsDradeVioDirTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 225:
            this.SettingsAutoStartDradeVioCheckBox = ((System.Windows.Controls.CheckBox)(target));
            return;
        case 226:
            this.SettingsAutoProcessJobsCheckBox = ((System.Windows.Controls.CheckBox)(target));
            return;
        case 227:
            this.SettingsLicenseServerUrlTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 228:
            this.StorageLocationInfoText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 229:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveSettingsButton_Click);

            return;
        case 230:

            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenVaultFolderButton_Click);

            return;
        case 231:
            this.FooterStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
        default:
            this._contentLoaded = true;
            return;
        }
    }
}
