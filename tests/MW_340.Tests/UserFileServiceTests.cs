/*
 * Checks how UserFileService.TryLoadFromFile reads card lists from .txt and .xlsx files, and how
 * it refuses bad ones. Each test writes its input into a folder of its own under the temp path. It
 * then compares the loaded cards as ordered (Id, Name) pairs, or checks the null result and the
 * start of the error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MW_340.Models;
using MW_340.Services;
using OfficeOpenXml;

namespace MW_340.Tests
{
    public class UserFileServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, uniquely named
        /// folder, which Dispose deletes recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mw340-" + Guid.NewGuid().ToString("N"));

        public UserFileServiceTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        private string Write(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// The null-forgiving operator assumes the load succeeded. Projecting to tuples lets
        /// Assert.Equal compare order and values in one step.
        /// </summary>
        private static (string Id, string Name)[] Pairs(System.Collections.Generic.List<UserCard>? cards) =>
            cards!.Select(c => (c.Id, c.Name)).ToArray();

        [Fact]
        public void TextFileTakesBothListFormsAndSkipsBlankLines()
        {
            // The input covers an "id - name" line, a bare id, an id and name split by a space,
            // and a name that itself contains " - ". It also has an empty line and a
            // whitespace-only line, which must yield no card.
            var path = Write("kartlar.txt", "1234 - Ayşe Yılmaz\n\n  \n5678\n90 Kapı A\n42 - A - B\n");

            Assert.True(new UserFileService().TryLoadFromFile(path, out var cards, out var error), error);

            Assert.Equal(new[] { ("1234", "Ayşe Yılmaz"), ("5678", ""), ("90", "Kapı A"), ("42", "A - B") }, Pairs(cards));
        }

        [Fact]
        public void WorkbookTakesColumnsAAndBOfTheFirstSheetAndSkipsBlankRows()
        {
            var path = Path.Combine(folder, "kartlar.xlsx");
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Kartlar");
                // A numeric cell must come back as its digit string. The "0042" text cell in row 3
                // must keep its leading zeros, and empty row 2 is skipped.
                sheet.Cells[1, 1].Value = 305419896;
                sheet.Cells[1, 2].Value = "Ali";
                sheet.Cells[3, 1].Value = "0042";
                package.Workbook.Worksheets.Add("Diğer").Cells[1, 1].Value = "yok";
                package.SaveAs(new FileInfo(path));
            }

            Assert.True(new UserFileService().TryLoadFromFile(path, out var cards, out var error), error);

            Assert.Equal(new[] { ("305419896", "Ali"), ("0042", "") }, Pairs(cards));
        }

        [Theory]
        [InlineData("harf.txt", "1234\nAB12 - Kart\n", "Geçersiz kart ID: AB12. ID sadece rakamlardan oluşmalıdır.")]
        [InlineData("bos.txt", "\n \n", "Dosyada kart bulunamadı.")]
        [InlineData("liste.csv", "1234\n", "Desteklenmeyen dosya türü. Yalnız .txt ve .xlsx dosyaları yüklenebilir.")]
        [InlineData("bozuk.xlsx", "not a workbook", "Dosya okunamadı: ")]
        [InlineData(null, null, "Dosya okunamadı: ")]
        public void RefusedFilesLoadNothingAndSayWhy(string? name, string? text, string expected)
        {
            // A null name points at a file that is never written, which exercises the
            // unreadable-file path.
            var path = name == null ? Path.Combine(folder, "yok.txt") : Write(name, text!);

            Assert.False(new UserFileService().TryLoadFromFile(path, out var cards, out var error));

            Assert.Null(cards);
            Assert.StartsWith(expected, error);
        }
    }
}
