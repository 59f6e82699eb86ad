using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MW_340.Models;
using OfficeOpenXml;

namespace MW_340.Services
{
    /// <summary>
    /// Reads card lists from .txt and .xlsx files and keeps the local copy of the list in the
    /// program's folder. A text file holds one card a line, "ID - Name" or "ID" alone, as the
    /// users view shows it.
    /// </summary>
    public class UserFileService
    {
        private const string LocalListFileName = "Kart Listesi.txt";

        private static string LocalListPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalListFileName);

        /// <summary>
        /// Any failure, a non-digit ID among them, leaves cards null and gives a message for the
        /// user; nothing is loaded in part.
        /// </summary>
        public bool TryLoadFromFile(string path, out List<UserCard>? cards, out string? error)
        {
            cards = null;
            List<UserCard> loaded;
            try
            {
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".txt")
                    loaded = File.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).Select(ParseLine).ToList();
                else if (extension == ".xlsx")
                    loaded = ReadWorksheet(path);
                else
                {
                    error = "Desteklenmeyen dosya türü. Yalnız .txt ve .xlsx dosyaları yüklenebilir.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "Dosya okunamadı: " + ex.Message;
                return false;
            }

            var invalid = loaded.FirstOrDefault(card => !card.Id.All(char.IsDigit));
            if (invalid != null)
            {
                error = $"Geçersiz kart ID: {invalid.Id}. ID sadece rakamlardan oluşmalıdır.";
                return false;
            }

            if (loaded.Count == 0)
            {
                error = "Dosyada kart bulunamadı.";
                return false;
            }

            cards = loaded;
            error = null;
            return true;
        }

        public void SaveLocal(List<UserCard> cards)
        {
            File.WriteAllLines(LocalListPath, cards.Select(card =>
                string.IsNullOrWhiteSpace(card.Name) ? card.Id : $"{card.Id} - {card.Name}"));
        }

        /// <summary>
        /// An empty list when nothing was saved yet or the saved file cannot be read.
        /// </summary>
        public List<UserCard> LoadLocal()
        {
            return File.Exists(LocalListPath) && TryLoadFromFile(LocalListPath, out var cards, out _)
                ? cards!
                : new List<UserCard>();
        }

        /// <summary>
        /// Splits on the first " - " when present, otherwise on the first space, as the save does.
        /// </summary>
        private static UserCard ParseLine(string line)
        {
            var parts = line.Contains(" - ")
                ? line.Split(new[] { " - " }, 2, StringSplitOptions.None)
                : line.Trim().Split(new[] { ' ' }, 2);
            return new UserCard
            {
                Id = parts[0].Trim(),
                Name = parts.Length > 1 ? parts[1].Trim() : string.Empty
            };
        }

        /// <summary>
        /// First worksheet, ID in column A and name in column B; rows without an ID are skipped.
        /// </summary>
        private static List<UserCard> ReadWorksheet(string path)
        {
            var cards = new List<UserCard>();
            using var package = new ExcelPackage(new FileInfo(path));
            var sheet = package.Workbook.Worksheets.FirstOrDefault();
            if (sheet?.Dimension == null)
                return cards;

            for (var row = sheet.Dimension.Start.Row; row <= sheet.Dimension.End.Row; row++)
            {
                var id = Convert.ToString(sheet.Cells[row, 1].Value, CultureInfo.InvariantCulture)?.Trim();
                if (string.IsNullOrEmpty(id))
                    continue;

                cards.Add(new UserCard
                {
                    Id = id!,
                    Name = Convert.ToString(sheet.Cells[row, 2].Value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
                });
            }

            return cards;
        }
    }
}
