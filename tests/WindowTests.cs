/*
 * Drives the main scanner window through FormHarness, which runs each test body against a live
 * form and fetches its members by name. One test writes a tab-separated settings file while the
 * form is closed, opens a new form to see those values restored, then checks that a checkbox
 * change and closing both save to the same file. The other test hides and restores tab pages.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartRestoresSettingsAndClosingSavesThem()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project(), other = FormHarness.Project();
                string path = h.Get<string>("appSettingsPath");
                h.Form.Close();
                // The form is closed first because closing saves settings, which would otherwise
                // overwrite this file.
                File.WriteAllLines(path, new[] { "ProjectRoot\t" + root, "ScanAll\t1", "DeleteUnused\t1" });
                h.NewForm();
                Assert.Equal(root, h.Text("txtRoot"));
                Assert.True(h.Get<CheckBox>("chkScanAll").Checked);
                Assert.True(h.Get<CheckBox>("chkDeleteUnused").Checked);

                h.Get<CheckBox>("chkDeleteUnused").Checked = false;
                // The file is checked before any close, so a checkbox change alone must save it.
                Assert.Contains("DeleteUnused\t0", File.ReadAllLines(path));
                h.Get<TextBox>("txtRoot").Text = other;
                h.Form.Close();
                Assert.Contains("ProjectRoot\t" + other, File.ReadAllLines(path));
            });
        }

        [Fact]
        public void DetailedTabsToggleTakesPagesOutAndRestoresTheirOrder()
        {
            FormHarness.Run(h =>
            {
                TabControl tabs = h.Get<TabControl>("tabs");
                TabPage[] all = tabs.TabPages.Cast<TabPage>().ToArray();
                CheckBox detailed = h.Get<CheckBox>("chkDetailedTabsV45");

                detailed.Checked = false;
                TabPage[] shown = tabs.TabPages.Cast<TabPage>().ToArray();
                // Clearing the toggle removes exactly 14 pages, while the pages listed below must
                // stay.
                Assert.Equal(all.Length - 14, shown.Length);
                Assert.DoesNotContain(h.Get<TabPage>("assetCatalogPageV24"), shown);
                Assert.DoesNotContain(h.Get<TabPage>("trendPageV42"), shown);
                foreach (string kept in new[] { "problemsPage", "baselinePageV43", "shipPageV49", "releaseAuditPageV48", "releaseCenterPageV66", "releasePrepPageV79", "homePageV45", "summaryPage", "errorPage", "releaseGatePageV34" })
                    Assert.Contains(h.Get<TabPage>(kept), shown);

                detailed.Checked = true;
                // Rechecking must bring back the same page objects in their original order, not
                // append them at the end.
                Assert.Equal(all, tabs.TabPages.Cast<TabPage>().ToArray());
            });
        }
    }
}
