/*
 * Builds the main window entirely in code: a root-folder bar at the top, a multiline tab control
 * holding every page, and a status line at the bottom. The small Make helpers create each control
 * and attach its event handler, and MakePage stacks controls into rows on a tab. After layout,
 * saved settings and stored state are loaded so the pages open filled in. Scans run on a
 * BackgroundWorker, which passes the scanner's result to Worker_Completed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // 全ページ（表示順）。詳細タブの表示切替で元の位置へ戻すために保持
        TabPage[] pagesV45;

        // 画面は手組み: 上部の入力欄、タブ、状態行
        private void InitializeComponent()
        {
            Text = "TyranoTagScanner 2.00";
            Font = new Font("Yu Gothic UI", 9F);
            Size = new Size(1280, 860);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;

            worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_Completed;
            uiTimer = new Timer { Interval = 1000 };
            uiTimer.Tick += Timer_Tick;
            folderDialog = new FolderBrowserDialog { Description = "TyranoScript の data フォルダ（scenario の親）を選択してください" };
            FormClosing += MainForm_FormClosing;

            txtRoot = new TextBox { Width = 560 };
            btnBrowse = MakeButton("参照…", Browse_Click);
            btnScan = MakeButton("解析開始", Scan_Click);
            btnOpenFolder = MakeButton("フォルダを開く", OpenFolder_Click);
            progress = new ProgressBar { Width = 160, Height = 22, Margin = new Padding(6, 8, 6, 4) };
            lblElapsed = MakeLabel("経過時間 00:00");
            lblStatus = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6, 4, 6, 4), Text = "プロジェクトルートを選択して「解析開始」を押してください。" };

            // ホーム
            lblHomeStateV45 = MakeLabel("状態: 未解析");
            lblHomeStateV45.Font = new Font("Yu Gothic UI", 12F, FontStyle.Bold);
            lblHomeProgressV53 = MakeLabel("");
            lblHomeNextV45 = MakeLabel("");
            lblHomeBaseV45 = MakeLabel("");
            lblHomeWorkflowV46 = MakeLabel("");
            lblReleaseReadyV47 = MakeLabel("");
            lblHomeCockpitV65 = MakeLabel("");
            chkDetailedTabsV45 = new CheckBox { Text = "詳細タブを表示", Checked = true, AutoSize = true };
            chkDetailedTabsV45.CheckedChanged += DetailedTabsV45_Changed;
            btnHomeNextV46 = MakeButton("次へ進む", HomeNextV46_Click);
            btnHomeRecheckV46 = MakeButton("再解析", HomeRecheckV46_Click);
            btnNextTodoV53 = MakeButton("次の未対応へ", NextTodoV53_Click);
            btnHomeProblemsV45 = MakeButton("問題一覧", delegate { tabs.SelectedTab = problemsPage; });
            btnHomeBaselineV45 = MakeButton("固定基準", delegate { tabs.SelectedTab = baselinePageV43; });
            btnHomeReleaseV45 = MakeButton("リリース判定", delegate { tabs.SelectedTab = releaseGatePageV34; });
            btnHomeManualV45 = MakeButton("操作マニュアル", HomeManualV45_Click);
            btnFinalCheckV47 = MakeButton("最終チェック", FinalCheckV47_Click);
            btnFinalWizardV56 = MakeButton("最終監査ウィザード", FinalWizardV56_Click);
            btnAuditHtmlV54 = MakeButton("監査HTML", ExportAuditHtmlV54_Click);
            btnStateFolderV54 = MakeButton("状態フォルダ", OpenStateFolderV54_Click);
            btnRestoreStateV55 = MakeButton("状態を復元", RestoreStateV55_Click);
            btnUndoRestoreV56 = MakeButton("復元を取り消す", UndoRestoreV56_Click);
            btnDiagPackV55 = MakeButton("診断パック", ExportDiagPackV55_Click);
            btnReleaseSnapshotV56 = MakeButton("監査スナップショット", ReleaseSnapshotV56_Click);
            homePageV45 = MakePage("ホーム", lblHomeStateV45, lblHomeProgressV53, lblHomeNextV45, lblHomeBaseV45, lblHomeWorkflowV46, lblReleaseReadyV47, lblHomeCockpitV65,
                MakeBar(btnHomeNextV46, btnHomeRecheckV46, btnNextTodoV53, btnHomeProblemsV45, btnHomeBaselineV45, btnHomeReleaseV45, btnHomeManualV45),
                MakeBar(btnFinalCheckV47, btnFinalWizardV56, btnAuditHtmlV54, btnStateFolderV54, btnRestoreStateV55, btnUndoRestoreV56, btnDiagPackV55, btnReleaseSnapshotV56),
                chkDetailedTabsV45);

            // 概要
            cardInvalid = MakeCard("■ 不正タグ候補", "－");
            cardMissing = MakeCard("□ 不足SE/BGM（素材数）", "－");
            cardReview = MakeCard("◆ 静的素材/遷移", "－");
            TableLayoutPanel cards = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Height = 110 };
            for (int i = 0; i < 3; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3F));
            cards.Controls.Add(cardInvalid, 0, 0);
            cards.Controls.Add(cardMissing, 1, 0);
            cards.Controls.Add(cardReview, 2, 0);
            lblSummary = MakeLabel("プロジェクトルートを選択して「解析開始」を押してください。");
            lblScenarioFilesV20 = MakeLabel("解析ファイル: -");
            lblTagsScannedV20 = MakeLabel("解析タグ: -");
            lblDynamicSkippedV20 = MakeLabel("動的SKIP: -");
            lblScenarioIndexV21 = MakeLabel("索引: -");
            lblAuditDensityV21 = MakeLabel("要対応率: -");
            summaryPage = MakePage("概要", cards, lblSummary, MakeBar(lblScenarioFilesV20, lblTagsScannedV20, lblDynamicSkippedV20, lblScenarioIndexV21, lblAuditDensityV21));

            // 問題一覧
            cmbProblemFilter = MakeCombo(ProblemFilter_Changed, "すべて", "不正タグ", "不足SE/BGM", "静的素材/遷移", "不足素材すべて", "未対応のみ", "修正済み", "保留", "新規のみ", "継続のみ", "再発のみ");
            txtProblemSearch = MakeSearch(ProblemFilter_Changed);
            btnClearSearch = MakeButton("クリア", ClearSearch_Click);
            gridProblems = MakeGrid("種類", "場所", "内容", "対応状態", "メモ", "差分", "問題ID");
            string[] problemColumns = { "Kind", "Location", "Detail", "WorkStateV39", "MemoV39", "LifecycleV40", "IssueIdV41" };
            gridProblems.ReadOnly = false;
            for (int i = 0; i < problemColumns.Length; i++)
            {
                gridProblems.Columns[i].Name = problemColumns[i];
                gridProblems.Columns[i].ReadOnly = i != 3 && i != 4;
            }
            gridProblems.CellDoubleClick += Problem_DoubleClick;
            gridProblems.CellFormatting += Problem_CellFormatting;
            gridProblems.CellEndEdit += IssueWorkflowEditedV39;
            btnIssueTodoV39 = MakeButton("未対応", IssueTodoV39_Click);
            btnIssueDoneV39 = MakeButton("修正済み", IssueDoneV39_Click);
            btnIssueHoldV39 = MakeButton("保留", IssueHoldV39_Click);
            btnIssueSaveV39 = MakeButton("状態を保存", IssueSaveV39_Click);
            btnExportCsv = MakeButton("CSV出力", ExportCsv_Click);
            btnCopyIssue = MakeButton("選択行コピー", CopyIssue_Click);
            btnCopyVisible = MakeButton("表示中をコピー", CopyVisible_Click);
            btnCopyLocationV20 = MakeButton("場所をコピー", CopyLocationV20_Click);
            btnCopyContentV21 = MakeButton("内容をコピー", CopyContentV21_Click);
            lblAuditStateV19 = MakeLabel("監査: 未解析");
            lblVisibleV19 = MakeLabel("表示 0 / 0件");
            problemsPage = MakePage("問題一覧", MakeBar(MakeLabel("絞り込み"), cmbProblemFilter, MakeLabel("検索"), txtProblemSearch, btnClearSearch),
                MakeBar(btnIssueTodoV39, btnIssueDoneV39, btnIssueHoldV39, btnIssueSaveV39, MakeButton("解消履歴", ExportResolvedV40_Click)),
                MakeBar(btnExportCsv, btnCopyIssue, btnCopyVisible, btnCopyLocationV20, btnCopyContentV21),
                gridProblems, MakeBar(lblAuditStateV19, lblVisibleV19));

            // 詳細レポート・診断ログ
            txtReport = new RichTextBox { ReadOnly = true, WordWrap = false };
            btnOpenReport = MakeButton("レポートを開く", OpenReport_Click);
            btnOpenReport.Enabled = false;
            reportPage = MakePage("詳細レポート", MakeBar(btnOpenReport), txtReport);
            txtError = new RichTextBox { ReadOnly = true, WordWrap = false };
            errorPage = MakePage("診断ログ", txtError);

            // V22 素材参照DB
            cmbAssetIndexFilterV22 = MakeCombo(AssetIndexFilterV22_Changed, "すべて", "不足SE/BGM", "静的素材/遷移");
            txtAssetIndexSearchV22 = MakeSearch(AssetIndexFilterV22_Changed);
            chkAssetOnlyProblemsV23 = new CheckBox { Text = "問題のみ", AutoSize = true };
            chkAssetOnlyProblemsV23.CheckedChanged += AssetIndexFilterV22_Changed;
            lblAssetIndexCountV22 = MakeLabel("0件");
            lblAssetDbStatsV23 = MakeLabel("参照DB: -");
            gridAssetIndexV22 = MakeGrid("種類", "ファイル", "行", "参照内容");
            gridAssetIndexV22.CellFormatting += AssetGridV23_CellFormatting;
            gridAssetIndexV22.CellDoubleClick += AssetIndexDoubleClickV22;
            btnAssetIndexCopyV22 = MakeButton("選択行をコピー", AssetIndexCopyV22_Click);
            btnAssetIndexCsvV22 = MakeButton("CSV出力", AssetIndexCsvV22_Click);
            btnCopyAssetPathV23 = MakeButton("参照場所をコピー", CopyAssetLocationV23_Click);
            btnCopyAllAssetRefsV23 = MakeButton("表示中をコピー", CopyAllAssetRefsV23_Click);
            assetIndexPageV22 = MakePage("素材参照DB", MakeBar(cmbAssetIndexFilterV22, txtAssetIndexSearchV22, chkAssetOnlyProblemsV23, lblAssetIndexCountV22, lblAssetDbStatsV23),
                MakeBar(btnAssetIndexCopyV22, btnAssetIndexCsvV22, btnCopyAssetPathV23, btnCopyAllAssetRefsV23), gridAssetIndexV22);

            // V24 素材台帳
            cmbAssetCatalogTypeV24 = MakeCombo(AssetCatalogFilterV24_Changed, "すべて", "SE/BGM", "背景", "前景/立ち絵", "画像", "動画", "スクリプト", "その他");
            txtAssetCatalogSearchV24 = MakeSearch(AssetCatalogFilterV24_Changed);
            lblAssetCatalogStatsV24 = MakeLabel("素材台帳: -");
            gridAssetCatalogV24 = MakeGrid("種類", "ファイル名", "相対パス", "サイズ", "更新日時");
            gridAssetCatalogV24.CellDoubleClick += AssetCatalogDoubleClickV24;
            btnAssetCatalogCopyV24 = MakeButton("相対パスをコピー", AssetCatalogCopyV24_Click);
            btnAssetCatalogCsvV24 = MakeButton("CSV出力", AssetCatalogCsvV24_Click);
            assetCatalogPageV24 = MakePage("素材台帳", MakeBar(cmbAssetCatalogTypeV24, txtAssetCatalogSearchV24, btnAssetCatalogCopyV24, btnAssetCatalogCsvV24, lblAssetCatalogStatsV24), gridAssetCatalogV24);

            // V25 参照照合
            cmbRefMatrixStateV25 = MakeCombo(RefMatrixFilterV25_Changed, "すべて", "存在", "不足", "動的/保留");
            txtRefMatrixSearchV25 = MakeSearch(RefMatrixFilterV25_Changed);
            lblRefMatrixStatsV25 = MakeLabel("参照照合: -");
            gridRefMatrixV25 = MakeGrid("状態", "種類", "参照素材", "参照元", "行", "内容");
            gridRefMatrixV25.CellDoubleClick += RefMatrixDoubleClickV25;
            btnRefMatrixCopyV25 = MakeButton("選択行をコピー", RefMatrixCopyV25_Click);
            btnRefMatrixCsvV25 = MakeButton("CSV出力", RefMatrixCsvV25_Click);
            refMatrixPageV25 = MakePage("参照照合", MakeBar(cmbRefMatrixStateV25, txtRefMatrixSearchV25, btnRefMatrixCopyV25, btnRefMatrixCsvV25, lblRefMatrixStatsV25), gridRefMatrixV25);

            // V26 使用状況
            cmbUsageStateV26 = MakeCombo(UsageFilterV26_Changed, "すべて", "使用中", "未参照候補", "判定保留");
            txtUsageSearchV26 = MakeSearch(UsageFilterV26_Changed);
            lblUsageStatsV26 = MakeLabel("使用状況: -");
            gridUsageLedgerV26 = MakeGrid("状態", "種類", "素材", "相対パス", "静的参照", "最初の参照元");
            btnUsageCopyV26 = MakeButton("選択行をコピー", UsageCopyV26_Click);
            btnUsageCsvV26 = MakeButton("CSV出力", UsageCsvV26_Click);
            usageLedgerPageV26 = MakePage("使用状況", MakeBar(cmbUsageStateV26, txtUsageSearchV26, btnUsageCopyV26, btnUsageCsvV26, lblUsageStatsV26), gridUsageLedgerV26);

            // V27 参照履歴
            cmbRefTraceStateV27 = MakeCombo(RefTraceFilterV27_Changed, "すべて", "静的", "動的");
            cmbRefTraceKindV27 = MakeCombo(RefTraceFilterV27_Changed, "すべて", "SE", "BGM", "背景", "画像", "動画", "シナリオ");
            txtRefTraceSearchV27 = MakeSearch(RefTraceFilterV27_Changed);
            lblRefTraceStatsV27 = MakeLabel("参照履歴: -");
            gridRefTraceV27 = MakeGrid("参照", "種類", "タグ", "素材", "解決パス", "参照元", "行");
            gridRefTraceV27.CellDoubleClick += RefTrace_DoubleClickV27;
            btnRefTraceCopyV27 = MakeButton("選択行をコピー", RefTraceCopyV27_Click);
            btnRefTraceCsvV27 = MakeButton("CSV出力", RefTraceCsvV27_Click);
            refTracePageV27 = MakePage("参照履歴", MakeBar(cmbRefTraceStateV27, cmbRefTraceKindV27, txtRefTraceSearchV27, btnRefTraceCopyV27, btnRefTraceCsvV27, lblRefTraceStatsV27), gridRefTraceV27);

            // V28 素材分析
            cmbAssetIntelStateV28 = MakeCombo(AssetIntelFilterV28_Changed, "すべて", "使用中", "多重参照", "判定保留", "未参照候補");
            cmbAssetIntelKindV28 = MakeCombo(AssetIntelFilterV28_Changed, "すべて", "SE", "BGM", "背景", "画像", "その他");
            txtAssetIntelSearchV28 = MakeSearch(AssetIntelFilterV28_Changed);
            lblAssetIntelStatsV28 = MakeLabel("素材分析: -");
            gridAssetIntelV28 = MakeGrid("状態", "種類", "素材", "相対パス", "静的参照", "参照元数", "最初の参照", "整理安全度");
            gridAssetIntelV28.CellDoubleClick += AssetIntel_DoubleClickV28;
            btnAssetIntelCopyV28 = MakeButton("選択行をコピー", AssetIntelCopyV28_Click);
            btnAssetIntelCsvV28 = MakeButton("CSV出力", AssetIntelCsvV28_Click);
            assetIntelPageV28 = MakePage("素材分析", MakeBar(cmbAssetIntelStateV28, cmbAssetIntelKindV28, txtAssetIntelSearchV28, btnAssetIntelCopyV28, btnAssetIntelCsvV28, lblAssetIntelStatsV28), gridAssetIntelV28);

            // V29 整理候補
            cmbCleanupFilterV29 = MakeCombo(CleanupFilterV29_Changed, "候補のみ", "候補＋保留", "すべて");
            txtCleanupSearchV29 = MakeSearch(CleanupFilterV29_Changed);
            lblCleanupStatsV29 = MakeLabel("整理候補: -");
            gridCleanupV29 = MakeGrid("判定", "種類", "素材", "相対パス", "サイズ", "更新日時", "根拠・注意");
            gridCleanupV29.CellDoubleClick += Cleanup_DoubleClickV29;
            btnCleanupCopyV29 = MakeButton("選択行をコピー", CleanupCopyV29_Click);
            btnCleanupOpenV29 = MakeButton("素材を開く", CleanupOpenV29_Click);
            btnCleanupFolderV29 = MakeButton("フォルダを開く", CleanupFolderV29_Click);
            btnCleanupCsvV29 = MakeButton("CSV出力", CleanupCsvV29_Click);
            cleanupPageV29 = MakePage("整理候補", MakeBar(cmbCleanupFilterV29, txtCleanupSearchV29, btnCleanupCopyV29, btnCleanupOpenV29, btnCleanupFolderV29, btnCleanupCsvV29),
                lblCleanupStatsV29, gridCleanupV29);

            // V30 容量監査
            txtStorageSearchV30 = MakeSearch(StorageSearchV30_Changed);
            lblStorageStatsV30 = MakeLabel("容量監査: -");
            gridStorageFoldersV30 = MakeGrid("フォルダ", "ファイル数", "容量", "整理要確認", "要確認容量", "要確認率");
            lblCollisionStatsV30 = MakeLabel("同名衝突候補: -");
            gridNameCollisionsV30 = MakeGrid("ファイル名", "件数", "パス", "注意");
            btnStorageCsvV30 = MakeButton("フォルダCSV", StorageCsvV30_Click);
            btnCollisionCsvV30 = MakeButton("同名CSV", CollisionCsvV30_Click);
            storageAuditPageV30 = MakePage("容量監査", MakeBar(MakeLabel("検索"), txtStorageSearchV30, btnStorageCsvV30, btnCollisionCsvV30), lblStorageStatsV30, gridStorageFoldersV30, lblCollisionStatsV30, gridNameCollisionsV30);

            // V31 大容量・重複
            numLargeMBV31 = new NumericUpDown { Minimum = 1, Maximum = 2048, Value = 5, Width = 80 };
            lblLargeStatsV31 = MakeLabel("大容量: -");
            gridLargeFilesV31 = MakeGrid("種類", "ファイル名", "相対パス", "サイズ", "更新日時");
            gridLargeFilesV31.CellDoubleClick += DeepFile_DoubleClickV31;
            lblDuplicateStatsV31 = MakeLabel("完全重複ペア: -");
            gridDuplicatesV31 = MakeGrid("サイズ", "ファイルA", "ファイルB", "判定");
            gridDuplicatesV31.CellDoubleClick += Duplicate_DoubleClickV31;
            btnRefreshDeepV31 = MakeButton("再集計", RefreshDeepV31_Click);
            btnLargeCsvV31 = MakeButton("大容量CSV", LargeCsvV31_Click);
            btnDuplicateCsvV31 = MakeButton("重複CSV", DuplicateCsvV31_Click);
            deepAuditPageV31 = MakePage("大容量・重複", MakeBar(numLargeMBV31, MakeLabel("MB以上"), btnRefreshDeepV31, btnLargeCsvV31, btnDuplicateCsvV31), lblLargeStatsV31, gridLargeFilesV31, lblDuplicateStatsV31, gridDuplicatesV31);

            // V32 最適化
            numPriorityMBV32 = new NumericUpDown { Minimum = 0, Maximum = 2048, Value = 1, Width = 80 };
            lblOptimizeStatsV32 = MakeLabel("最適化サマリー: -");
            lblPriorityV32 = MakeLabel("優先確認: -");
            gridPriorityV32 = MakeGrid("種類", "ファイル名", "相対パス", "サイズ", "静的参照", "理由");
            gridPriorityV32.CellDoubleClick += Priority_DoubleClickV32;
            lblDupGroupsV32 = MakeLabel("完全重複: -");
            gridDupGroupsV32 = MakeGrid("件数", "サイズ", "理論削減", "ファイル", "注意");
            btnRefreshOptimizeV32 = MakeButton("再集計", RefreshOptimizeV32_Click);
            btnPriorityCsvV32 = MakeButton("優先確認CSV", PriorityCsvV32_Click);
            btnDupGroupsCsvV32 = MakeButton("重複グループCSV", DupGroupsCsvV32_Click);
            optimizePageV32 = MakePage("最適化", MakeBar(numPriorityMBV32, MakeLabel("MB以上"), btnRefreshOptimizeV32, btnPriorityCsvV32, btnDupGroupsCsvV32), lblOptimizeStatsV32, lblPriorityV32, gridPriorityV32, lblDupGroupsV32, gridDupGroupsV32);

            // V33 対応プラン
            cmbActionFilterV33 = MakeCombo(ActionFilterV33_Changed, "すべて", "要修正", "要確認", "整理候補");
            txtActionSearchV33 = MakeSearch(ActionFilterV33_Changed);
            lblActionSummaryV33 = MakeLabel("対応プラン: -");
            gridActionPlanV33 = MakeGrid("優先度", "分類", "対象", "参照元", "影響", "対応");
            gridActionPlanV33.CellDoubleClick += ActionPlan_DoubleClickV33;
            btnActionCsvV33 = MakeButton("CSV出力", ActionCsvV33_Click);
            btnActionCopyV33 = MakeButton("表示中をコピー", ActionCopyV33_Click);
            actionPlanPageV33 = MakePage("対応プラン", MakeBar(cmbActionFilterV33, txtActionSearchV33, btnActionCsvV33, btnActionCopyV33), lblActionSummaryV33, gridActionPlanV33);

            // V34 リリース判定
            cmbReleaseFilterV34 = MakeCombo(ReleaseFilterV34_Changed, "すべて", "BLOCKER", "CHECK", "INFO");
            txtReleaseSearchV34 = MakeSearch(ReleaseFilterV34_Changed);
            lblReleaseStateV34 = MakeLabel("リリース判定: -");
            lblReleaseCountsV34 = MakeLabel("");
            gridReleaseGateV34 = MakeGrid("判定", "確認項目", "対象", "根拠", "次の対応");
            gridReleaseGateV34.CellDoubleClick += ReleaseGate_DoubleClickV34;
            btnReleaseRefreshV34 = MakeButton("更新", ReleaseRefreshV34_Click);
            btnReleaseCsvV34 = MakeButton("CSV出力", ReleaseCsvV34_Click);
            btnReleaseCopyV34 = MakeButton("表示中をコピー", ReleaseCopyV34_Click);
            releaseGatePageV34 = MakePage("リリース判定", MakeBar(cmbReleaseFilterV34, txtReleaseSearchV34, btnReleaseRefreshV34, btnReleaseCsvV34, btnReleaseCopyV34), lblReleaseStateV34, lblReleaseCountsV34, gridReleaseGateV34);

            // V35 差分監査
            cmbRegressionFilterV35 = MakeCombo(RegressionFilterV35_Changed, "すべて", "新規", "継続", "解消");
            txtRegressionSearchV35 = MakeSearch(RegressionFilterV35_Changed);
            lblRegressionStateV35 = MakeLabel("差分監査: -");
            lblRegressionCountsV35 = MakeLabel("");
            gridRegressionV35 = MakeGrid("状態", "種類", "場所", "内容", "説明");
            gridRegressionV35.CellDoubleClick += Regression_DoubleClickV35;
            btnSaveBaselineV35 = MakeButton("現在を基準保存", SaveBaselineV35_Click);
            btnCompareBaselineV35 = MakeButton("比較", CompareBaselineV35_Click);
            btnRegressionCsvV35 = MakeButton("CSV出力", RegressionCsvV35_Click);
            btnRegressionCopyV35 = MakeButton("表示中をコピー", RegressionCopyV35_Click);
            regressionPageV35 = MakePage("差分監査", MakeBar(cmbRegressionFilterV35, txtRegressionSearchV35, btnSaveBaselineV35, btnCompareBaselineV35, btnRegressionCsvV35, btnRegressionCopyV35),
                lblRegressionStateV35, lblRegressionCountsV35, gridRegressionV35);

            // V36 解析履歴
            lblHistorySummaryV36 = MakeLabel("解析履歴: -");
            gridHistoryV36 = MakeGrid("日時", "合計", "不正", "音声", "その他", "前回比", "所要時間", "判定");
            btnHistoryRefreshV36 = MakeButton("再読込", HistoryRefreshV36_Click);
            btnHistoryCsvV36 = MakeButton("CSV出力", HistoryCsvV36_Click);
            btnHistoryCopyV36 = MakeButton("表示中をコピー", HistoryCopyV36_Click);
            btnHistoryDeleteV36 = MakeButton("選択行を削除", HistoryDeleteV36_Click);
            historyPageV36 = MakePage("解析履歴", MakeBar(btnHistoryRefreshV36, btnHistoryCsvV36, btnHistoryCopyV36, btnHistoryDeleteV36), lblHistorySummaryV36, gridHistoryV36);

            // V37 健康度
            lblHealthTitleV37 = MakeLabel("プロジェクト健康度: -");
            lblHealthTitleV37.Font = new Font("Yu Gothic UI", 11F, FontStyle.Bold);
            lblHealthIssuesV37 = MakeLabel("現在の要対応\n-");
            lblHealthTrendV37 = MakeLabel("前回比\n-");
            lblHealthRegressionV37 = MakeLabel("基準差分\n-");
            lblHealthAssetsV37 = MakeLabel("素材台帳\n-");
            lblHealthDynamicV37 = MakeLabel("動的参照\n-");
            lblHealthReleaseV37 = MakeLabel("リリース\n-");
            lblHealthHintV38 = MakeLabel("行をダブルクリックすると該当タブへ移動します");
            gridHealthV37 = MakeGrid("優先", "領域", "状態", "対応");
            gridHealthV37.CellDoubleClick += HealthGridV38_DoubleClick;
            btnHealthRefreshV37 = MakeButton("更新", HealthRefreshV37_Click);
            btnHealthCopyV37 = MakeButton("コピー", HealthCopyV37_Click);
            healthPageV37 = MakePage("健康度", lblHealthTitleV37,
                MakeBar(lblHealthIssuesV37, lblHealthTrendV37, lblHealthRegressionV37, lblHealthAssetsV37, lblHealthDynamicV37, lblHealthReleaseV37),
                MakeBar(btnHealthRefreshV37, btnHealthCopyV37, lblHealthHintV38), gridHealthV37);

            // V41 QA台帳 / V42 品質推移 / V43 基準差分
            lblQaLedgerV41 = MakeLabel("QA台帳: -");
            gridQaLedgerV41 = MakeGrid("日時", "合計", "新規", "継続", "再発", "解消", "未対応", "修正済み", "保留");
            qaLedgerPageV41 = MakePage("QA台帳", MakeBar(MakeButton("再読込", QaReloadV41_Click), MakeButton("台帳を開く", QaOpenV41_Click), lblQaLedgerV41), gridQaLedgerV41);
            lblTrendV42 = MakeLabel("品質推移: -");
            lblTrendSignalV42 = MakeLabel("");
            gridTrendV42 = MakeGrid("日時", "合計", "前回差", "新規", "再発", "解消", "未対応", "修正済み", "改善率");
            trendPageV42 = MakePage("品質推移", MakeBar(MakeButton("再読込", TrendReloadV42_Click), lblTrendV42), lblTrendSignalV42, gridTrendV42);
            lblBaselineV43 = MakeLabel("固定基準: -");
            lblBaselineSignalV43 = MakeLabel("");
            gridBaselineV43 = MakeGrid("状態", "問題ID", "種類", "場所", "内容");
            baselinePageV43 = MakePage("基準差分", MakeBar(MakeButton("現在を基準化", SetBaselineV43_Click), MakeButton("再読込", ReloadBaselineV43_Click), MakeButton("コピー", CopyBaselineV43_Click), lblBaselineV43),
                lblBaselineSignalV43, gridBaselineV43);

            // V48 最終監査 / V50 リリース記録
            lblReleaseAuditV48 = MakeLabel("最終監査: -");
            lblReleaseAuditV48.Font = new Font("Yu Gothic UI", 11F, FontStyle.Bold);
            gridReleaseAuditV48 = MakeGrid("状態", "確認項目", "根拠");
            btnReleaseAuditRefreshV48 = MakeButton("更新", ReleaseAuditRefreshV48_Click);
            btnReleaseAuditCopyV48 = MakeButton("コピー", ReleaseAuditCopyV48_Click);
            btnReleaseAuditCsvV48 = MakeButton("CSV出力", ReleaseAuditCsvV48_Click);
            btnReleaseRecordV50 = MakeButton("リリース記録", ReleaseRecordV50_Click);
            lblReleaseRecordV50 = MakeLabel("リリース記録: 未保存");
            releaseAuditPageV48 = MakePage("最終監査", MakeBar(btnReleaseAuditRefreshV48, btnReleaseAuditCopyV48, btnReleaseAuditCsvV48, btnReleaseRecordV50), lblReleaseAuditV48, gridReleaseAuditV48, lblReleaseRecordV50);

            // V49 出荷確認
            lblShipStateV49 = MakeLabel("出荷確認: 0/5");
            chkShipBootV49 = new CheckBox { Text = "起動・タイトル", AutoSize = true };
            chkShipRouteV49 = new CheckBox { Text = "主要ルート・分岐", AutoSize = true };
            chkShipMediaV49 = new CheckBox { Text = "画像・音声・動画", AutoSize = true };
            chkShipSaveV49 = new CheckBox { Text = "セーブ・ロード", AutoSize = true };
            chkShipFinalV49 = new CheckBox { Text = "最終確認", AutoSize = true };
            btnShipSaveV49 = MakeButton("保存", ShipSaveV49_Click);
            btnShipClearV49 = MakeButton("クリア", ShipClearV49_Click);
            btnShipCsvV49 = MakeButton("CSV出力", ShipCsvV49_Click);
            shipPageV49 = MakePage("出荷確認", lblShipStateV49, chkShipBootV49, chkShipRouteV49, chkShipMediaV49, chkShipSaveV49, chkShipFinalV49, MakeBar(btnShipSaveV49, btnShipClearV49, btnShipCsvV49));

            // V66 完成センター / V68 修正スプリント
            lblReleaseCenterTitleV66 = MakeLabel("完成センター: 解析 → 問題0件 → 固定基準 → 実機確認");
            lblReleaseCenterTitleV66.Font = new Font("Yu Gothic UI", 11F, FontStyle.Bold);
            lblReleaseCenterProgressV66 = MakeLabel("");
            lblReleaseCenterScanV66 = MakeLabel("");
            lblReleaseCenterIssuesV66 = MakeLabel("");
            lblReleaseCenterBaselineV66 = MakeLabel("");
            lblReleaseCenterDeviceV66 = MakeLabel("");
            lblReleaseCenterVerdictV66 = MakeLabel("");
            btnReleaseCenterNextV66 = MakeButton("次へ進む", ReleaseCenterNextV66_Click);
            btnReleaseCenterProblemsV66 = MakeButton("問題一覧", ReleaseCenterProblemsV66_Click);
            btnReleaseCenterBaselineV66 = MakeButton("固定基準", ReleaseCenterBaselineV66_Click);
            btnReleaseCenterShipV66 = MakeButton("出荷確認", ReleaseCenterShipV66_Click);
            btnReleaseCenterAuditV66 = MakeButton("最終監査", ReleaseCenterAuditV66_Click);
            btnReleaseCenterSnapshotV66 = MakeButton("証跡を保存", ReleaseCenterSnapshotV66_Click);
            lblFixSprintV68 = MakeLabel("");
            btnFixNextV68 = MakeButton("次の問題を開く", FixNextV68_Click);
            btnFixDoneNextV68 = MakeButton("修正済み→次へ", FixDoneNextV68_Click);
            btnFixCopyV68 = MakeButton("修正指示をコピー", FixCopyV68_Click);
            releaseCenterPageV66 = MakePage("完成センター", lblReleaseCenterTitleV66, lblReleaseCenterProgressV66, lblReleaseCenterScanV66, lblReleaseCenterIssuesV66,
                lblReleaseCenterBaselineV66, lblReleaseCenterDeviceV66, lblReleaseCenterVerdictV66,
                MakeBar(btnReleaseCenterNextV66, btnReleaseCenterProblemsV66, btnReleaseCenterBaselineV66, btnReleaseCenterShipV66, btnReleaseCenterAuditV66, btnReleaseCenterSnapshotV66,
                    MakeButton("状態をコピー", ReleaseCenterCopyV67_Click), MakeButton("マニュアル", ReleaseCenterManualV67_Click)),
                lblFixSprintV68, MakeBar(btnFixNextV68, btnFixDoneNextV68, btnFixCopyV68));

            // V69 修正セッション / V70 再解析照合
            lblRepairStatsV69 = MakeLabel("修正セッション: -");
            chkRepairOnlyOpenV69 = new CheckBox { Text = "未完了のみ", AutoSize = true };
            chkRepairOnlyOpenV69.CheckedChanged += RepairRefreshV69_Click;
            gridRepairV69 = MakeGrid("状態", "種類", "場所", "内容", "問題ID");
            gridRepairV69.Columns[4].Name = "RId69";
            gridRepairV69.CellDoubleClick += RepairGridV69_DoubleClick;
            btnRepairRefreshV69 = MakeButton("更新", RepairRefreshV69_Click);
            btnRepairOpenV69 = MakeButton("参照元を開く", RepairOpenV69_Click);
            btnRepairDoneV69 = MakeButton("修正済みにする", RepairDoneV69_Click);
            btnRepairCopyV69 = MakeButton("修正指示をコピー", RepairCopyV69_Click);
            lblReconcileV70 = MakeLabel("再解析照合: -");
            gridReconcileV70 = MakeGrid("照合", "問題ID", "解析前の状態", "結果");
            repairSessionPageV69 = MakePage("修正セッション", MakeBar(btnRepairRefreshV69, btnRepairOpenV69, btnRepairDoneV69, btnRepairCopyV69, chkRepairOnlyOpenV69), lblRepairStatsV69, gridRepairV69, lblReconcileV70, gridReconcileV70);

            // V75 RC封印 / V76 RC履歴 / V77 完成アーカイブ
            lblRcFreezeStateV75 = MakeLabel("RC状態: -");
            lblRcFreezeStateV75.Font = new Font("Yu Gothic UI", 11F, FontStyle.Bold);
            lblRcFreezeDetailV75 = MakeLabel("");
            gridRcFreezeV75 = MakeGrid("項目", "封印時", "現在", "結果");
            btnRcFreezeV75 = MakeButton("封印", RcFreezeV75_Click);
            btnRcVerifyV75 = MakeButton("検証", RcVerifyV75_Click);
            btnRcEvidenceV75 = MakeButton("証跡を保存", ReleaseSnapshotV56_Click);
            rcFreezePageV75 = MakePage("RC封印", MakeBar(btnRcFreezeV75, btnRcVerifyV75, btnRcEvidenceV75), lblRcFreezeStateV75, lblRcFreezeDetailV75, gridRcFreezeV75);
            lblReleaseLedgerV76 = MakeLabel("RC履歴: -");
            gridReleaseLedgerV76 = MakeGrid("世代", "日時", "プロジェクト", "固定基準", "状態");
            btnLedgerRefreshV76 = MakeButton("再読込", LedgerRefreshV76_Click);
            btnLedgerCertificateV76 = MakeButton("最終証明", LedgerCertificateV76_Click);
            releaseLedgerPageV76 = MakePage("RC履歴", MakeBar(btnLedgerRefreshV76, btnLedgerCertificateV76, lblReleaseLedgerV76), gridReleaseLedgerV76);
            lblReleaseArchiveV77 = MakeLabel("完成アーカイブ: -");
            gridReleaseArchiveV77 = MakeGrid("世代", "作成日時", "解析レポート", "証明書", "マニフェスト");
            btnCreateArchiveV77 = MakeButton("アーカイブ作成", CreateReleaseArchiveV77_Click);
            btnRefreshArchiveV77 = MakeButton("一覧を更新", RefreshReleaseArchiveV77_Click);
            btnOpenArchiveV77 = MakeButton("保存先を開く", OpenReleaseArchiveV77_Click);
            releaseArchivePageV77 = MakePage("完成アーカイブ", MakeBar(btnCreateArchiveV77, btnRefreshArchiveV77, btnOpenArchiveV77, lblReleaseArchiveV77), gridReleaseArchiveV77);

            // V78 スタートガイド / V79 公開前チェック / V80 初公開RC
            lblPublicStateV78 = MakeLabel("公開版チェック: -");
            gridPublicCheckV78 = MakeGrid("項目", "状態", "次の操作");
            btnPublicCheckV78 = MakeButton("チェック", PublicCheckV78_Click);
            btnPublicStartV78 = MakeButton("解析を始める", PublicStartV78_Click);
            btnPublicAboutV78 = MakeButton("このツールについて", PublicAboutV78_Click);
            publicGuidePageV78 = MakePage("スタートガイド", MakeBar(btnPublicCheckV78, btnPublicStartV78, btnPublicAboutV78), lblPublicStateV78, gridPublicCheckV78);
            lblReleasePrepV79 = MakeLabel("公開前判定: -");
            gridReleasePrepV79 = MakeGrid("ゲート", "状態", "対応");
            btnReleasePrepCheckV79 = MakeButton("チェック", ReleasePrepCheckV79_Click);
            btnReleasePrepManualV79 = MakeButton("マニュアル", HomeManualV45_Click);
            btnReleasePrepAboutV79 = MakeButton("バージョン情報", ReleasePrepAboutV79_Click);
            releasePrepPageV79 = MakePage("公開前チェック", MakeBar(btnReleasePrepCheckV79, btnReleasePrepManualV79, btnReleasePrepAboutV79), lblReleasePrepV79, gridReleasePrepV79);
            lblPublicRcV80 = MakeLabel("現在の状態: -");
            gridPublicRcV80 = MakeGrid("手順", "状態", "次の操作");
            btnPublicRcCheckV80 = MakeButton("チェック", PublicRcCheckV80_Click);
            btnPublicRcStartV80 = MakeButton("解析を始める", PublicStartV78_Click);
            btnPublicRcProblemsV80 = MakeButton("問題一覧", ReleaseCenterProblemsV66_Click);
            btnPublicRcManualV80 = MakeButton("マニュアル", HomeManualV45_Click);
            publicRcPageV80 = MakePage("初公開RC", MakeBar(btnPublicRcCheckV80, btnPublicRcStartV80, btnPublicRcProblemsV80, btnPublicRcManualV80), lblPublicRcV80, gridPublicRcV80);

            // 設定・使い方
            chkScanAll = new CheckBox { Text = "すべての .ks を解析する", AutoSize = true };
            chkDeleteUnused = new CheckBox { Text = "未使用SE/BGMを削除する", AutoSize = true };
            chkScanAll.CheckedChanged += Settings_Changed;
            chkDeleteUnused.CheckedChanged += Settings_Changed;
            settingsPage = MakePage("設定", chkScanAll, chkDeleteUnused);
            RichTextBox guide = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None };
            guide.Text = "使い方\r\n\r\n"
                + "1. 参照… で TyranoScript の data フォルダ（scenario / bgm / sound の親）を選びます。\r\n"
                + "2. 解析開始 を押します。解析はバックグラウンドで行われ、レポートと診断ログがプロジェクトに保存されます。\r\n"
                + "3. 問題一覧 で要対応を確認し、ダブルクリックで .ks を開いて修正します。対応状態とメモは保存されます。\r\n"
                + "4. 修正したら 再解析 して、解消・残存を確認します。\r\n"
                + "5. 要対応が0件になり動作確認が済んだら、基準差分 で「現在を基準化」して固定します。\r\n"
                + "6. 出荷確認 の5項目を実機で確認して保存します。\r\n"
                + "7. 最終監査 で READY を確認し、リリース記録を保存します。\r\n\r\n"
                + "記号\r\n"
                + "■ 不正タグ候補: 未定義のタグ、閉じられていないタグ\r\n"
                + "□ 不足SE/BGM: 見つからない音声ファイル（素材ごとに1件、参照数つき）\r\n"
                + "◆ 静的素材/遷移: 見つからない画像・動画、ジャンプ先のファイルやラベル\r\n"
                + "動的な値（& や % で始まる値）は判定せず、動的SKIP として数えます。";
            guidePage = MakePage("使い方", guide);

            pagesV45 = new TabPage[] { homePageV45, summaryPage, problemsPage, reportPage, errorPage, assetIndexPageV22, assetCatalogPageV24, refMatrixPageV25,
                usageLedgerPageV26, refTracePageV27, assetIntelPageV28, cleanupPageV29, storageAuditPageV30, deepAuditPageV31, optimizePageV32, actionPlanPageV33,
                releaseGatePageV34, regressionPageV35, historyPageV36, healthPageV37, qaLedgerPageV41, trendPageV42, baselinePageV43, releaseAuditPageV48, shipPageV49,
                releaseCenterPageV66, repairSessionPageV69, rcFreezePageV75, releaseLedgerPageV76, releaseArchivePageV77, publicGuidePageV78, releasePrepPageV79,
                publicRcPageV80, settingsPage, guidePage };
            tabs = new TabControl { Dock = DockStyle.Fill, Multiline = true };
            tabs.TabPages.AddRange(pagesV45);

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(MakeBar(MakeLabel("プロジェクトルート"), txtRoot, btnBrowse, btnScan, btnOpenFolder, progress, lblElapsed), 0, 0);
            layout.Controls.Add(tabs, 0, 1);
            layout.Controls.Add(lblStatus, 0, 2);
            Controls.Add(layout);

            appSettingsPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner"), "settings.txt");
            LoadAppSettings();
            LoadHistoryV36();
            LoadQaLedgerV41();
            LoadTrendV42();
            LoadShipStateV49();
            UpdateShipStateV49();
            LoadReleaseLedgerV76();
            RefreshReleaseArchiveV77();
            UpdateHomeV45();
            NormalizeUiV62(this);
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument must be an object[] holding the root path and two flags in this order,
            // or the casts throw; this runs off the UI thread, so it touches no controls.
            object[] args = (object[])e.Argument;
            e.Result = TagScanner.Run((string)args[0], (bool)args[1], (bool)args[2]);
        }

        private TabPage MakePage(string text, params Control[] rows)
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length + 1 };
            int fills = 0;
            // Grids and rich text boxes split the free height evenly, so two grids get 50% each;
            // every other row is auto-sized.
            foreach (Control c in rows) if (c is DataGridView || c is RichTextBox) fills++;
            for (int i = 0; i < rows.Length; i++)
            {
                bool fill = rows[i] is DataGridView || rows[i] is RichTextBox;
                table.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100F / fills) : new RowStyle(SizeType.AutoSize));
                rows[i].Dock = DockStyle.Fill;
                table.Controls.Add(rows[i], 0, i);
            }
            // With no fill rows, as on the settings page, the spare row takes the leftover height
            // so the auto-sized rows stay at the top.
            if (fills == 0) table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TabPage page = new TabPage(text) { Padding = new Padding(4) };
            page.Controls.Add(table);
            return page;
        }

        private FlowLayoutPanel MakeBar(params Control[] controls)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            bar.Controls.AddRange(controls);
            return bar;
        }

        private Button MakeButton(string text, EventHandler click)
        {
            Button b = new Button { Text = text };
            b.Click += click;
            return b;
        }

        private Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(6, 8, 6, 4) };
        }

        private ComboBox MakeCombo(EventHandler changed, params string[] items)
        {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            c.Items.AddRange(items);
            // The first item is selected before the handler is attached, so building the combo
            // fires no filter change; it needs at least one item.
            c.SelectedIndex = 0;
            c.SelectedIndexChanged += changed;
            return c;
        }

        private TextBox MakeSearch(EventHandler changed)
        {
            TextBox t = new TextBox { Width = 200 };
            t.TextChanged += changed;
            return t;
        }

        private DataGridView MakeGrid(params string[] headers)
        {
            DataGridView g = new DataGridView
            {
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window
            };
            // Header text also becomes the column name, which the problems grid renames
            // afterwards.
            foreach (string h in headers) g.Columns.Add(h, h);
            return g;
        }
    }
}
