/*
 * Declares the state of a Windows Forms main window: control references for a large set of tab
 * pages, grids, filters, labels and buttons, plus a few plain values such as counters, a start
 * time, a report string and a settings path. The constructor only calls InitializeComponent.
 * MakeCard is the one helper here; it builds a bordered, centred, two-line label that fills its
 * parent. No field except preScanIssuesV70 has an initializer, so every other reference field
 * starts as null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Compression;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each field in these groups is declared without an initializer, so it stays null until
        /// something assigns it. Code that reads a control before then gets a
        /// NullReferenceException.
        /// </summary>
        TextBox txtRoot;
        Button btnBrowse, btnScan, btnOpenReport, btnOpenFolder, btnExportCsv, btnCopyIssue, btnCopyVisible, btnCopyLocationV20, btnCopyContentV21;
        TextBox txtProblemSearch;
        Button btnClearSearch;
        /// <summary>
        /// All of these are plain Label fields. Showing a new value means assigning their Text
        /// property.
        /// </summary>
        Label lblStatus, lblElapsed, lblAuditStateV19, lblVisibleV19, lblScenarioFilesV20, lblTagsScannedV20, lblDynamicSkippedV20, lblScenarioIndexV21, lblAuditDensityV21;
        // v22 アセット台帳
        TabPage assetIndexPageV22;
        DataGridView gridAssetIndexV22;
        ComboBox cmbAssetIndexFilterV22;
        TextBox txtAssetIndexSearchV22;
        Label lblAssetIndexCountV22;
        Button btnAssetIndexCsvV22, btnAssetIndexCopyV22;
        Label lblAssetDbStatsV23;
        CheckBox chkAssetOnlyProblemsV23;
        Button btnCopyAssetPathV23, btnCopyAllAssetRefsV23;
        // v24 アセットカタログ
        TabPage assetCatalogPageV24;
        DataGridView gridAssetCatalogV24;
        ComboBox cmbAssetCatalogTypeV24;
        TextBox txtAssetCatalogSearchV24;
        Label lblAssetCatalogStatsV24;
        Button btnAssetCatalogCopyV24, btnAssetCatalogCsvV24;
        // v25 参照マトリックス
        TabPage refMatrixPageV25;
        DataGridView gridRefMatrixV25;
        ComboBox cmbRefMatrixStateV25;
        TextBox txtRefMatrixSearchV25;
        Label lblRefMatrixStatsV25;
        Button btnRefMatrixCopyV25, btnRefMatrixCsvV25;
        // v26 使用履歴台帳
        TabPage usageLedgerPageV26;
        DataGridView gridUsageLedgerV26;
        ComboBox cmbUsageStateV26;
        TextBox txtUsageSearchV26;
        Label lblUsageStatsV26;
        Button btnUsageCsvV26, btnUsageCopyV26;
        // v27 参照経由トレース
        TabPage refTracePageV27;
        DataGridView gridRefTraceV27;
        ComboBox cmbRefTraceStateV27, cmbRefTraceKindV27;
        TextBox txtRefTraceSearchV27;
        Label lblRefTraceStatsV27;
        Button btnRefTraceCopyV27, btnRefTraceCsvV27;
        // v28 総合アセット情報
        TabPage assetIntelPageV28;
        DataGridView gridAssetIntelV28;
        ComboBox cmbAssetIntelStateV28, cmbAssetIntelKindV28;
        TextBox txtAssetIntelSearchV28;
        Label lblAssetIntelStatsV28;
        Button btnAssetIntelCopyV28, btnAssetIntelCsvV28;
        // v29 掃除・PDF整理
        TabPage cleanupPageV29;
        /// <summary>
        /// These general TabPage references are declared inside the v29 group, but nothing in their
        /// declaration ties them to it. A TabPage only appears on screen once it is added to a
        /// TabControl's TabPages collection.
        /// </summary>
        TabPage summaryPage, problemsPage, reportPage, errorPage, settingsPage, guidePage;
        DataGridView gridCleanupV29;
        ComboBox cmbCleanupFilterV29;
        TextBox txtCleanupSearchV29;
        Label lblCleanupStatsV29;
        Button btnCleanupCopyV29, btnCleanupCsvV29, btnCleanupOpenV29, btnCleanupFolderV29;
        // v30 フォルダー・同名ファイル監査
        TabPage storageAuditPageV30;
        DataGridView gridStorageFoldersV30, gridNameCollisionsV30;
        Label lblStorageStatsV30, lblCollisionStatsV30;
        TextBox txtStorageSearchV30;
        Button btnStorageCsvV30, btnCollisionCsvV30;
        // v31 大容量・重複監査
        TabPage deepAuditPageV31;
        DataGridView gridLargeFilesV31, gridDuplicatesV31;
        Label lblLargeStatsV31, lblDuplicateStatsV31;
        /// <summary>
        /// NumericUpDown exposes its Value as a decimal. Any comparison with file sizes in bytes
        /// needs an explicit conversion.
        /// </summary>
        NumericUpDown numLargeMBV31;
        Button btnRefreshDeepV31, btnLargeCsvV31, btnDuplicateCsvV31;
        // v32 最適化計画
        TabPage optimizePageV32;
        DataGridView gridPriorityV32, gridDupGroupsV32;
        Label lblOptimizeStatsV32, lblPriorityV32, lblDupGroupsV32;
        /// <summary>
        /// This is a separate NumericUpDown from numLargeMBV31 and keeps its own Value. Changing
        /// one does not change the other.
        /// </summary>
        NumericUpDown numPriorityMBV32;
        Button btnRefreshOptimizeV32, btnPriorityCsvV32, btnDupGroupsCsvV32;
        // v33 行動計画・チェックリスト
        TabPage actionPlanPageV33;
        DataGridView gridActionPlanV33;
        Label lblActionSummaryV33;
        ComboBox cmbActionFilterV33;
        TextBox txtActionSearchV33;
        Button btnActionCsvV33, btnActionCopyV33;
        // v34 リリース判定
        TabPage releaseGatePageV34;
        DataGridView gridReleaseGateV34;
        Label lblReleaseStateV34;
        Label lblReleaseCountsV34;
        ComboBox cmbReleaseFilterV34;
        TextBox txtReleaseSearchV34;
        Button btnReleaseCsvV34, btnReleaseCopyV34, btnReleaseRefreshV34;
        // v35 差分・回帰チェック
        TabPage regressionPageV35;
        DataGridView gridRegressionV35;
        Label lblRegressionStateV35;
        Label lblRegressionCountsV35;
        ComboBox cmbRegressionFilterV35;
        TextBox txtRegressionSearchV35;
        Button btnSaveBaselineV35, btnCompareBaselineV35, btnRegressionCsvV35, btnRegressionCopyV35;
        // v36 検査履歴ダッシュボード
        TabPage historyPageV36;
        DataGridView gridHistoryV36;
        Label lblHistorySummaryV36;
        Button btnHistoryRefreshV36, btnHistoryCsvV36, btnHistoryCopyV36, btnHistoryDeleteV36;
        // v37 リリース健全性ダッシュボード
        TabPage healthPageV37;
        Label lblHealthTitleV37, lblHealthIssuesV37, lblHealthTrendV37, lblHealthRegressionV37, lblHealthAssetsV37, lblHealthDynamicV37, lblHealthReleaseV37;
        DataGridView gridHealthV37;
        Button btnHealthRefreshV37, btnHealthCopyV37;
        Label lblHealthHintV38;
        Button btnIssueTodoV39, btnIssueDoneV39, btnIssueHoldV39, btnIssueSaveV39;
        // v41 修正進捗台帳
        TabPage qaLedgerPageV41;
        DataGridView gridQaLedgerV41;
        Label lblQaLedgerV41;
        /// <summary>
        /// These four int counters default to 0. Until something sets them, any total or ratio
        /// built from them is 0.
        /// </summary>
        int lifeNewV41, lifeContinueV41, lifeRecurV41, lifeResolvedV41;
        // v42 品質トレンド分析
        TabPage trendPageV42;
        DataGridView gridTrendV42;
        Label lblTrendV42, lblTrendSignalV42;
        // v43 リリース基準
        TabPage baselinePageV43;
        DataGridView gridBaselineV43;
        Label lblBaselineV43, lblBaselineSignalV43;
        // v45 初心者向けトップ / v53 次にやること
        TabPage homePageV45;
        Label lblHomeStateV45;
        Label lblHomeProgressV53;
        Button btnNextTodoV53;
        // v54 HTML監査・工程フォルダを開く
        Button btnAuditHtmlV54, btnStateFolderV54;
        // v55 状態退避からrestore、診断パック
        Button btnRestoreStateV55, btnDiagPackV55;
        // v56 最終チェック手順、restore取り消し、リリース状態パック
        Button btnFinalWizardV56, btnUndoRestoreV56, btnReleaseSnapshotV56;
        Label lblHomeNextV45;
        Label lblHomeBaseV45;
        Label lblHomeCockpitV65;
        CheckBox chkDetailedTabsV45;
        Button btnHomeProblemsV45, btnHomeBaselineV45, btnHomeReleaseV45, btnHomeManualV45;
        // v46 ワークフロー起動ハブ
        Label lblHomeWorkflowV46;
        Button btnHomeNextV46, btnHomeRecheckV46;
        // v47 リリース準備中
        Label lblReleaseReadyV47;
        Button btnFinalCheckV47;
        // v48 リリース監査台帳
        TabPage releaseAuditPageV48;
        DataGridView gridReleaseAuditV48;
        Label lblReleaseAuditV48;
        Button btnReleaseAuditRefreshV48, btnReleaseAuditCopyV48, btnReleaseAuditCsvV48;
        // v49 出荷前最終QA・公開チェック
        TabPage shipPageV49;
        Label lblShipStateV49;
        CheckBox chkShipBootV49, chkShipRouteV49, chkShipMediaV49, chkShipSaveV49, chkShipFinalV49;
        Button btnShipSaveV49, btnShipClearV49, btnShipCsvV49;
        // v50 リリース記録
        Button btnReleaseRecordV50;
        Label lblReleaseRecordV50;
        // v66 リリース準備ダッシュボード
        TabPage releaseCenterPageV66;
        Label lblReleaseCenterTitleV66, lblReleaseCenterProgressV66;
        Label lblReleaseCenterScanV66, lblReleaseCenterIssuesV66, lblReleaseCenterBaselineV66;
        Label lblReleaseCenterDeviceV66, lblReleaseCenterVerdictV66;
        Button btnReleaseCenterNextV66, btnReleaseCenterProblemsV66, btnReleaseCenterBaselineV66;
        Button btnReleaseCenterShipV66, btnReleaseCenterAuditV66, btnReleaseCenterSnapshotV66;
        // v68 修正支援・スプリントUI
        Label lblFixSprintV68;
        Button btnFixNextV68, btnFixDoneNextV68, btnFixCopyV68;
        // v69 修正実行・トリアージ管理
        TabPage repairSessionPageV69;
        DataGridView gridRepairV69;
        Label lblRepairStatsV69;
        CheckBox chkRepairOnlyOpenV69;
        Button btnRepairRefreshV69, btnRepairOpenV69, btnRepairDoneV69, btnRepairCopyV69;
        // v70 前回修正の照合
        Label lblReconcileV70;
        DataGridView gridReconcileV70;
        /// <summary>
        /// This is the only field here with an initializer, so it is an empty dictionary rather
        /// than null from the moment the form is constructed. The default string comparer is
        /// ordinal and case-sensitive, so two keys that differ only in case are separate entries.
        /// Calling Add with an existing key throws, while the indexer setter overwrites the value.
        /// </summary>
        Dictionary<string, string> preScanIssuesV70 = new Dictionary<string, string>();
        // v72 最終リリース確認
        TabPage finalLaunchPageV72;
        // v73 品質管理・リリース管理
        TabPage qaControlPageV73, releaseControlPageV73;
        // v74 初公開リリース候補管理
        TabPage releaseCandidatePageV74;
        // v75 リリース候補固定
        TabPage rcFreezePageV75;
        Label lblRcFreezeStateV75, lblRcFreezeDetailV75;
        DataGridView gridRcFreezeV75;
        Button btnRcFreezeV75, btnRcVerifyV75, btnRcEvidenceV75;
        // v76 公開リリース記録台帳
        TabPage releaseLedgerPageV76;
        Label lblReleaseLedgerV76;
        DataGridView gridReleaseLedgerV76;
        Button btnLedgerRefreshV76, btnLedgerCertificateV76;
        // v77 リリースパッケージ管理
        TabPage releaseArchivePageV77;
        Label lblReleaseArchiveV77;
        DataGridView gridReleaseArchiveV77;
        Button btnCreateArchiveV77, btnRefreshArchiveV77, btnOpenArchiveV77;
        // v78 初心者向けスタートガイド
        TabPage publicGuidePageV78;
        Label lblPublicStateV78;
        DataGridView gridPublicCheckV78;
        Button btnPublicCheckV78, btnPublicStartV78, btnPublicAboutV78;
        // v79 初公開リリース
        TabPage releasePrepPageV79;
        Label lblReleasePrepV79;
        DataGridView gridReleasePrepV79;
        Button btnReleasePrepCheckV79, btnReleasePrepManualV79, btnReleasePrepAboutV79;
        // v80 初公開リリース確定
        TabPage publicRcPageV80;
        Label lblPublicRcV80;
        DataGridView gridPublicRcV80;
        Button btnPublicRcCheckV80, btnPublicRcStartV80, btnPublicRcProblemsV80, btnPublicRcManualV80;

        Label lblSummary;
        /// <summary>
        /// The single TabControl reference in this class. The TabPage fields above are independent
        /// objects and are not linked to it by their declarations.
        /// </summary>
        TabControl tabs;
        DataGridView gridProblems;
        ComboBox cmbProblemFilter;
        RichTextBox txtReport, txtError;
        /// <summary>
        /// These three card labels are typed as Label, the same type MakeCard returns.
        /// </summary>
        Label cardInvalid, cardMissing, cardReview;
        /// <summary>
        /// Null until assigned. Code that writes this text out, or takes its length, must handle
        /// the null case when no report exists yet.
        /// </summary>
        string lastReport;
        CheckBox chkDeleteUnused, chkScanAll;
        /// <summary>
        /// DateTime is a value type, so before assignment this holds DateTime.MinValue. Subtracting
        /// it from the current time would give a span of about two thousand years rather than an
        /// elapsed scan time.
        /// </summary>
        DateTime scanStarted;
        /// <summary>
        /// In a BackgroundWorker, DoWork runs on a thread-pool thread. Controls should only be
        /// touched from the ProgressChanged and RunWorkerCompleted handlers, which run on the
        /// thread that called RunWorkerAsync when that is the UI thread.
        /// </summary>
        BackgroundWorker worker;
        /// <summary>
        /// Only System.Windows.Forms supplies a Timer among the imported namespaces, so this is the
        /// Forms timer. Its Tick event is raised on the UI thread and can update labels directly.
        /// </summary>
        Timer uiTimer;
        ProgressBar progress;
        /// <summary>
        /// ShowDialog returns DialogResult.OK only when the user confirms a folder. SelectedPath
        /// should be read only in that case.
        /// </summary>
        FolderBrowserDialog folderDialog;
        /// <summary>
        /// Null until assigned, so any read or write of settings before that point has no path to
        /// work with.
        /// </summary>
        string appSettingsPath;

        /// <summary>
        /// The constructor does nothing beyond InitializeComponent, so any setup of the fields
        /// above has to happen through that call or later.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one summary card without adding it to any container; the caller places it. For
        /// example, MakeCard("Missing", "3") shows "Missing" on the first line and "3" on the
        /// second.
        /// </summary>
        Label MakeCard(string title, string value)
        {
            // AutoSize is off and Dock is Fill, so the label stretches to the full size of its
            // parent cell instead of shrinking to its text. The 6-pixel margin on every side keeps
            // adjacent cards from touching, and the single border outlines each card. Every call
            // creates a new 11-point bold Font object.
            return new Label
            {
                Text = title + "\r\n" + value,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(6),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Yu Gothic UI", 11, FontStyle.Bold)
            };
        }
    }
}
