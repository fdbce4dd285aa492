/*
 * Turns a product spreadsheet (.xlsx) or CSV file into preview rows, then writes the accepted rows
 * to the database. PreviewAsync reads the file into a grid of strings through ReadXlsx or
 * ReadCsv/SplitCsv. It maps header cells to field keys through MapHeaders and the alias table,
 * parses numbers with TryParseDecimal, and marks each row as an error, a duplicate or ready.
 * CommitAsync keeps only rows whose Status is Ok, and PreviewAsync never assigns Ok itself, so
 * ready rows keep ImportRow's initial status. In one transaction it then creates any missing
 * top-level categories, the products, their barcodes and their opening stock.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>Importe des produits depuis un fichier Excel (.xlsx) ou CSV.</summary>
public sealed class ImportService : ServiceBase
{
    public ImportService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    /// <summary>Alias de colonnes reconnus (en minuscules).</summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["name"] = ["nom", "produit", "designation", "désignation", "libelle", "libellé", "name"],
        ["barcode"] = ["code-barres", "code barres", "codebarre", "code-barre", "barcode", "ean", "code"],
        ["reference"] = ["reference", "référence", "ref", "réf"],
        ["category"] = ["categorie", "catégorie", "famille", "category"],
        ["brand"] = ["marque", "brand"],
        ["purchase"] = ["prix achat", "prix d'achat", "achat", "cout", "coût", "pa"],
        ["sale"] = ["prix vente", "prix de vente", "vente", "prix", "pv"],
        ["qty"] = ["quantite", "quantité", "stock", "qte", "qté"],
        ["min"] = ["stock min", "stock minimum", "minimum", "seuil"],
        ["unit"] = ["unite", "unité", "unit"],
    };

    /// <summary>Analyse le fichier sans rien écrire : génère l'aperçu avec statuts.</summary>
    public async Task<List<ImportRow>> PreviewAsync(string path)
    {
        Session.Require(Permission.ManageProducts);
        // Any extension other than .xlsx, including none, is read as CSV.
        var table = Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? ReadXlsx(path) : ReadCsv(path);
        // Row 0 is the header, so at least one more row is needed; a row made only of blank cells
        // still counts here but is skipped below.
        if (table.Count < 2) throw new BusinessException("Le fichier ne contient aucune ligne de données.");

        var map = MapHeaders(table[0]);
        if (!map.ContainsKey("name"))
            throw new BusinessException("Colonne « Nom » introuvable dans l'en-tête.");

        await using var db = await DbAsync();
        // HashSet de la recherche doublons : O(1) au lieu d'une requête par ligne.
        var existingCodes = (await db.ProductBarcodes.Select(b => b.Code).ToListAsync()).ToHashSet();
        var existingNames = (await db.Products.Select(p => p.Name).ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These sets catch repeats inside the file itself; existingCodes and existingNames catch
        // clashes with the database.
        var seenCodes = new HashSet<string>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ImportRow>();

        for (var i = 1; i < table.Count; i++)
        {
            var cells = table[i];
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var errors = new List<string>();
            // A missing or invalid value becomes 0; an invalid one also adds an error through Dec.
            decimal Num(string key) => Dec(key) ?? 0m;

            var row = new ImportRow
            {
                Line = i + 1,
                Name = Field("name") ?? "",
                Barcode = Field("barcode"),
                Reference = Field("reference"),
                Category = Field("category"),
                Brand = Field("brand"),
                PurchasePrice = Num("purchase"),
                SalePrice = Num("sale"),
                Quantity = Num("qty"),
                MinStock = Num("min"),
                Unit = Field("unit"),
            };

            if (row.Name.Length == 0) errors.Add("nom manquant");

            // These local functions are declared after their first use, which C# allows; they
            // capture cells, map and errors for the current row.
            string? Field(string key)
            {
                // Null covers an unmapped column, a row shorter than the header and a blank cell.
                if (!map.TryGetValue(key, out var idx) || idx >= cells.Count || string.IsNullOrWhiteSpace(cells[idx])) return null;
                return cells[idx].Trim();
            }

            decimal? Dec(string key)
            {
                var t = Field(key);
                if (t is null) return null;
                // NumberStyles.Number accepts a sign, so "-5" parses but is rejected here, giving
                // « valeur invalide « -5 » ».
                if (TryParseDecimal(t, out var v) && v >= 0) return v;
                errors.Add($"valeur invalide « {t} »");
                return null;
            }

            // A row with errors skips the duplicate checks, so its barcode and name are not added
            // to the seen sets.
            if (errors.Count > 0) { row.Status = ImportRowStatus.Error; row.Message = string.Join(", ", errors); }
            else
            {
                // When the barcode is already in the database, short-circuiting skips
                // seenCodes.Add; a barcode duplicate also skips the name check, so that name is
                // not recorded.
                if (row.Barcode is not null && (existingCodes.Contains(row.Barcode) || !seenCodes.Add(row.Barcode)))
                { row.Status = ImportRowStatus.Duplicate; row.Message = existingCodes.Contains(row.Barcode) ? "Code-barres déjà en base" : "Code-barres en double dans le fichier"; }
                else if (existingNames.Contains(row.Name) || !seenNames.Add(row.Name))
                { row.Status = ImportRowStatus.Duplicate; row.Message = existingNames.Contains(row.Name) ? "Produit déjà en base" : "Nom en double dans le fichier"; }
                else row.Message = "Prêt";
            }
            result.Add(row);
        }
        return result;
    }

    /// <summary>Enregistre les lignes prêtes dans une transaction. Retourne le nombre importé.</summary>
    public async Task<int> CommitAsync(IReadOnlyList<ImportRow> rows)
    {
        var user = Session.Require(Permission.ManageProducts);
        var ready = rows.Where(r => r.Status == ImportRowStatus.Ok).ToList();
        if (ready.Count == 0) return 0;

        await using var db = await DbAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Only top-level categories are loaded, so a name matching only a subcategory creates a
        // new top-level one.
        var cats = await db.Categories.Where(x => x.ParentId == null).ToListAsync();
        var units = await db.Units.ToListAsync();

        foreach (var r in ready)
        {
            // Checked again because the database may have changed since the preview; throwing
            // leaves tx uncommitted, so nothing from this batch is kept.
            if (r.Barcode is not null && await db.ProductBarcodes.AnyAsync(b => b.Code == r.Barcode))
                throw new BusinessException($"Ligne {r.Line} : le code-barres {r.Barcode} existe déjà.");

            Category? cat = null;
            if (r.Category is not null)
            {
                cat = cats.FirstOrDefault(x => x.Name.Equals(r.Category, StringComparison.OrdinalIgnoreCase));
                if (cat is null)
                {
                    // SortOrder = cats.Count puts it after existing ones; adding it to cats lets
                    // later rows with the same name reuse it.
                    cat = new Category { Name = r.Category, Icon = "📦", Color = "#3B82F6", SortOrder = cats.Count };
                    db.Categories.Add(cat); cats.Add(cat);
                }
            }
            // A unit matches on either its name or its symbol; unmatched or missing units fall
            // back to units.First(), which throws if no unit exists.
            var unit = r.Unit is null ? null
                : units.FirstOrDefault(u => u.Name.Equals(r.Unit, StringComparison.OrdinalIgnoreCase) || u.Symbol.Equals(r.Unit, StringComparison.OrdinalIgnoreCase));

            var p = new Product
            {
                Name = r.Name, Reference = r.Reference, Category = cat, Brand = r.Brand,
                PurchasePrice = r.PurchasePrice, SalePrice = r.SalePrice, MinStock = r.MinStock,
                UnitId = (unit ?? units.First()).Id,
                Barcodes = r.Barcode is null ? [] : [new ProductBarcode { Code = r.Barcode }],
                CreatedAt = Now, UpdatedAt = Now,
            };
            db.Products.Add(p);
            // Saving each product gives it its database key and makes its barcode visible to the
            // AnyAsync check for later rows in the same transaction.
            await db.SaveChangesAsync();

            // A zero quantity records no stock movement.
            if (r.Quantity > 0)
                db.ApplyStock(p, r.Quantity, StockMovementType.OpeningStock, user.Id, now: Now, reason: "Importation");
        }
        db.Audit(user.Id, "Importation produits", $"{ready.Count} produits", Now);
        // Saves the last row's stock movement and the audit entry before the commit makes the
        // whole batch durable.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return ready.Count;
    }

    /// <summary>
    /// The first column that matches a key wins, and each header cell maps to at most one key.
    /// </summary>
    private static Dictionary<string, int> MapHeaders(List<string> header)
    {
        var map = new Dictionary<string, int>();
        for (var i = 0; i < header.Count; i++)
        {
            var h = header[i].Trim().ToLowerInvariant();
            foreach (var (key, aliases) in Aliases)
                if (!map.ContainsKey(key) && aliases.Contains(h)) { map[key] = i; break; }
        }
        return map;
    }

    private static List<List<string>> ReadXlsx(string path)
    {
        // Only the first worksheet is read; formatted strings give numbers as displayed, for
        // example "1 234,50 DA", which TryParseDecimal accepts.
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        // An empty sheet returns no rows, which PreviewAsync reports as having no data.
        if (used is null) return [];
        return used.Rows().Select(r => r.Cells().Select(c => c.GetFormattedString()).ToList()).ToList();
    }

    public static List<List<string>> ReadCsv(string path)
    {
        // Empty lines are dropped before the separator is chosen.
        var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return [];
        // The separator is chosen from the header alone: "a;b,c;d" has 2 semicolons against 1
        // comma, giving ';', and a tie gives ';'.
        var sep = lines[0].Count(c => c == ';') >= lines[0].Count(c => c == ',') ? ';' : ',';
        // "Nom\tPrix" has neither ';' nor ',', so the tie picks ';', which the header lacks, and
        // the tab is used instead.
        if (lines[0].Contains('\t') && !lines[0].Contains(sep)) sep = '\t';
        return lines.Select(l => SplitCsv(l, sep)).ToList();
    }

    /// <summary>Découpe une ligne CSV en respectant les guillemets.</summary>
    private static List<string> SplitCsv(string line, char sep)
    {
        var result = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Inside quotes, "" yields one literal quote; any other quote toggles quoting and
                // is not kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == sep && !quoted) { result.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The trailing field is always added, so "a;b;" gives three fields, the last one empty.
        result.Add(cur.ToString());
        return result;
    }

    /// <summary>Nombre tolérant aux formats pourris des importations : « DA », espaces de milliers, virgule.</summary>
    public static bool TryParseDecimal(string text, out decimal value)
    {
        // "1 234,50 DA" becomes "1234,50" after removing normal, no-break and narrow no-break
        // spaces and the currency text.
        var t = text.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "")
                    .Replace("DA", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("DZD", "", StringComparison.OrdinalIgnoreCase);
        // With a comma alone, it is taken as the decimal mark: "12,5" gives 12.5, and "1,234"
        // gives 1.234.
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
        else if (t.Contains(',') && t.Contains('.'))
            t = t.LastIndexOf(',') > t.LastIndexOf('.')
                ? t.Replace(".", "").Replace(',', '.') // 1.234,50 → 1234.50
                : t.Replace(",", "");                  // 1,234.50 → 1234.50
        // Invariant culture makes '.' the only decimal mark once the text has been normalized.
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
