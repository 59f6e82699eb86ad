/*
 * Drives the users view through FormHarness the way a person would: typing into its boxes,
 * clicking its buttons and expecting each message box text. The tests cover ID validation and
 * duplicate checks on add, deleting ticked rows, clearing the list, and saving to the program
 * folder. They also read the saved file back through UserFileService.LoadLocal.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MW_340.Services;

namespace MW_340.Tests
{
    public class UsersViewTests
    {
        [Fact]
        public void AddingCardsWarnsOfEmptyNonDigitAndRepeatedIds()
        {
            using var harness = new FormHarness();
            var view = harness.Form.viewUsers;

            // A whitespace-only ID counts as empty, so it gets the empty-ID message rather than
            // the digits-only one.
            view.txtUserId.Text = " ";
            FormHarness.ClickAndExpect(view.btnAddUser, "ID boş olamaz.");
            view.txtUserId.Text = "12a4";
            FormHarness.ClickAndExpect(view.btnAddUser, "ID sadece rakamlardan oluşmalıdır.");

            harness.AddCard("1234", "Ayşe");
            Assert.Equal(new[] { "1234 - Ayşe" }, view.lstUsers.Items.Cast<string>());
            // A successful add clears the ID box, so the duplicate checks below must retype it.
            Assert.Equal("", view.txtUserId.Text);

            view.txtUserId.Text = "1234";
            view.txtUserName.Text = "Ayşe";
            // The same ID with the same name gets one message. The same ID with a different name
            // gets another, and neither adds a row, so the count stays at one.
            FormHarness.ClickAndExpect(view.btnAddUser, "Bu kullanıcı zaten listede.");
            view.txtUserName.Text = "Mehmet";
            FormHarness.ClickAndExpect(view.btnAddUser, "Bu ID zaten listede.");
            Assert.Equal("(1)", view.lblCardCount.Text);
        }

        [Fact]
        public void TickedRowsAreDeletedAndClearEmptiesTheList()
        {
            using var harness = new FormHarness();
            var view = harness.Form.viewUsers;
            // Clicks the single button whose trimmed caption matches before any cards are added.
            FormHarness.Click(FormHarness.Descendants(harness.Form).OfType<Button>().Single(b => b.Text.Trim() == "Kullanıcı Ayarları"));
            harness.AddCard("1");
            harness.AddCard("2", "İkinci");
            harness.AddCard("3");

            // With no row ticked, delete refuses and removes nothing.
            FormHarness.ClickAndExpect(view.btnDelUser, "Silinecek kullanıcı seçilmedi.");
            // OnMouseDown is protected, so reflection calls it to simulate a left click at a point
            // inside the list.
            var mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // The y value lands 5 pixels into a row: row 0 gives 5, and row 2 with an ItemHeight
            // of 16 gives 37. This ticks cards "1" and "3" and leaves "2" unticked.
            foreach (var row in new[] { 0, 2 })
                mouseDown.Invoke(view.lstUsers, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, row * view.lstUsers.ItemHeight + 5, 0) });
            FormHarness.ClickAndExpect(view.btnDelUser, "2 kullanıcı listeden silindi.");
            Assert.Equal(new[] { "2 - İkinci" }, view.lstUsers.Items.Cast<string>());
            Assert.Equal("(1)", view.lblCardCount.Text);

            FormHarness.ClickAndExpect(view.btnClearList, "Liste temizlendi.");
            Assert.Empty(view.lstUsers.Items);
            Assert.Equal("(0)", view.lblCardCount.Text);
        }

        [Fact]
        public void SavedListLandsInTheProgramFolderAndLoadsBack()
        {
            using var harness = new FormHarness();
            var view = harness.Form.viewUsers;
            var saved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kart Listesi.txt");
            // Deleting any earlier saved list makes LoadLocal start from nothing.
            File.Delete(saved);
            Assert.Empty(new UserFileService().LoadLocal());
            harness.AddCard("305419896", "Ali Veli");
            harness.AddCard("255");

            FormHarness.ClickAndExpect(view.btnFileExport, "Liste kaydedildi.\n(C:/Program Files/RalsaLor MW-340/Kart Listesi)");

            // Cards with a name are saved as "id - name" lines, and cards without one as the bare
            // id. Loading back gives an empty string for the missing name.
            Assert.Equal(new[] { "305419896 - Ali Veli", "255" }, File.ReadAllLines(saved));
            var loaded = new UserFileService().LoadLocal();
            Assert.Equal(new[] { "305419896", "255" }, loaded.Select(c => c.Id));
            Assert.Equal(new[] { "Ali Veli", "" }, loaded.Select(c => c.Name));
        }
    }
}
