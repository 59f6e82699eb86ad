/*
 * Checks the main window's side bar and theme button through FormHarness, and that the program's
 * configuration file opens with its sections.
 */
using System.Configuration;
using System.Linq;
using MW_340.UI;

namespace MW_340.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void SideBarReachesEachViewAndThemeButtonSwitchesTheme()
        {
            using var harness = new FormHarness();
            var form = harness.Form;
            // Every button in the form is collected once, and each navigation button is then
            // picked by its trimmed text.
            var nav = FormHarness.Descendants(form).OfType<Button>().ToList();
            Assert.NotNull(form.viewGeneral.Parent);

            FormHarness.Click(nav.Single(b => b.Text.Trim() == "Kullanıcı Ayarları"));
            Assert.NotNull(form.viewUsers.Parent);
            // Only one view is attached at a time: showing a view detaches the previous one, which
            // leaves its Parent null.
            Assert.Null(form.viewGeneral.Parent);

            FormHarness.Click(nav.Single(b => b.Text.Trim() == "Cihaz Değiştirme Ayarları"));
            Assert.NotNull(form.viewTools.Parent);
            Assert.Null(form.viewUsers.Parent);

            FormHarness.Click(nav.Single(b => b.Text.Trim() == "Bağlantı Ayarları"));
            Assert.NotNull(form.viewGeneral.Parent);

            // The theme button is the only button whose parent's parent's parent is the form
            // itself.
            var themeButton = nav.Single(b => b.Parent?.Parent?.Parent == form);
            FormHarness.Click(themeButton);
            Assert.True(ThemeManager.IsDarkMode);
            // The check is made on viewTools, which is not on screen, so the theme must reach
            // detached views too.
            Assert.Equal(ThemeManager.BackColor, form.viewTools.BackColor);
            FormHarness.Click(themeButton);
            Assert.False(ThemeManager.IsDarkMode);
            Assert.Equal(ThemeManager.BackColor, form.viewUsers.BackColor);
        }

        [Fact]
        public void ProgramConfigurationOpensWithItsDpiSection()
        {
            // EPPlus reads the program's configuration when it opens a workbook, so a section the
            // runtime does not know would fail every .xlsx import.
            var config = ConfigurationManager.OpenExeConfiguration(typeof(MainForm).Assembly.Location);

            // Reading a section makes the configuration system parse the file, so a section it
            // cannot resolve would throw here.
            Assert.NotNull(config.GetSection("System.Windows.Forms.ApplicationConfigurationSection"));
            Assert.NotNull(config.AppSettings);
        }
    }
}
