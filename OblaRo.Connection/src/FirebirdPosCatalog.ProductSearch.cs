using System.Data;
using System.Net.Http;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
namespace OblaRo.Connection;

/// <summary>Provides checked catalog reads over a configured Galaxy Firebird database.</summary>
public sealed partial class FirebirdPosCatalog : IPosProductListCatalog, IPosCatalog, IPosProductAvailability, IPosOperationAccess, IPosMasterAccess, IPosReturnCatalog, IPosCustomerCatalog, IPosLoyaltyCatalog, IFingerprintAccess, IPosKioskModifierPrices, IPosKioskCategoryImages, IPosKioskMenuCatalog, IPosMenuPageCatalog, IPosModifierCatalog, IRestaurantCatalog
{
    public Task<PosProductSearchPage> SearchPageAsync(string query, PosProductSearchMode mode, int page, int? section = null, CancellationToken cancellation = default)
    {
        // The upper page bound keeps page * 50 in the SKIP clause from overflowing int; page 0 is
        // the first fifty rows.
        if (!Enum.IsDefined(mode) || page < 0 || page > int.MaxValue / 10) throw new ArgumentException("The product search or page is invalid.");
        var search = CatalogSearchSql.Create(query, mode);
        var parameters = search.Parameters.ToList();
        var predicate = search.Predicate;
        // Kiosk touch menus restrict results to departments and sections whose view flag is 1,
        // treating a null flag as hidden.
        if (kioskTouchCatalog) predicate = $"({predicate}) AND COALESCE(d.VIEWPOS,0)=1 AND COALESCE(s.VIEW_POS,0)=1";
        if (section is { } selectedSection)
        {
            // The section filter wraps the earlier predicate in parentheses so its OR terms cannot
            // escape the added AND.
            predicate = $"({predicate}) AND i.SECTION=@search_section";
            parameters.Add(("search_section", selectedSection));
        }
        // Only a barcode search that binds @query orders direct barcode hits (0) before package
        // codes, which sort by their ITEMS_AUX unit price; other searches use a constant order
        // key.
        var alias = mode == PosProductSearchMode.Barcode && search.Parameters.Any(x => x.Item1 == "query")
            ? "CASE WHEN TRIM(i.BARCODE)=@query THEN 0 ELSE COALESCE((SELECT A.UNITPRICE FROM ITEMS_AUX A WHERE A.ID=i.ID AND TRIM(A.BARCODE)=@query),0) END"
            : "0";
        return Read((db, tx) => SearchProductsPageAsync(db, tx, page, alias, predicate, search, parameters, cancellation), cancellation);
#if LEGACY_SCHEMA // another version's 50-row page with a total count; PosProductSearchPage is (Items, HasMore)
        // The count uses the same joins and predicate as the page query, so the total matches the
        // rows paged through; DISTINCT keeps joined duplicates from inflating it.
        return Read(async (db, tx) => new PosProductSearchPage(Convert.ToInt32(await Scalar(db, tx, $"SELECT COUNT(DISTINCT i.ID) FROM ITEMS i JOIN DPTO d ON d.NUM=i.DPTO JOIN SECTION s ON s.ID=i.SECTION WHERE {predicate}", parameters), CultureInfo.InvariantCulture), (await Query(db, tx, $"""
SELECT FIRST 50 SKIP {page * 50} i.*,im.EXTENSION,im.LASTUPDATE,d.TYPE AS DEPARTMENT_TYPE,d.GROUPBY AS DEPARTMENT_GROUPBY,d.PRINT AS DEPARTMENT_PRINT,d.VIEWPOS AS DEPARTMENT_VIEWPOS,d.CANDISCONT AS DEPARTMENT_CANDISCONT,d.TARE AS DEPARTMENT_TARE,d.LBS AS DEPARTMENT_LBS,d.P01_AMOUNT AS DEPARTMENT_P01_AMOUNT,d.P01PERCENT AS DEPARTMENT_P01PERCENT,d.IN_WEIGHT AS DEPARTMENT_IN_WEIGHT,d.ENDIGIT AS DEPARTMENT_ENDIGIT,d.NUMSTART AS DEPARTMENT_NUMSTART,d.NUMEND AS DEPARTMENT_NUMEND,s.DESCRIP AS SECTION_DESCRIP,s.PICTURE AS SECTION_PICTURE,COALESCE(s.VIEW_POS,0) AS SECTION_VIEW_POS,c.DESCRIP AS CLASS_DESCRIP,COALESCE((SELECT FIRST 1 A.PRESENT FROM ITEMS_AUX A WHERE A.ID=i.ID AND TRIM(A.BARCODE)=TRIM(i.BARCODE)),0) AS SEARCH_PRESENTATION,CASE WHEN COALESCE(i.FLGCODE,0)=0 AND TRIM(COALESCE(im.FLGCODE,''))='' THEN '' WHEN COALESCE(i.FLGCODE,0)=0 THEN CAST(im.FLGCODE AS VARCHAR(16)) ELSE CAST(i.FLGCODE AS VARCHAR(16)) END AS SEARCH_REFERENCE,{alias} AS PRICE_ORDER FROM ITEMS i JOIN DPTO d ON d.NUM=i.DPTO JOIN SECTION s ON s.ID=i.SECTION LEFT JOIN CLASS_ITEM c ON c.ID=i.ITEMCLASS LEFT JOIN ITEMS_MAIN im ON im.BARCODE=i.BARCODE WHERE {predicate} ORDER BY PRICE_ORDER,COALESCE(NULLIF(TRIM(i.PLU),''),i.BARCODE),i.CODE,i.BARCODE
""", parameters)).Select(row => new PosProductSearchRow(Product(row) with { SelectedPresentation = row.Int("SEARCH_PRESENTATION") }, row.Text("SEARCH_REFERENCE"))).ToArray()), cancellation);
#endif
    }

    private static PriceCheckItem ToPriceCheckItem(Row row) => new(row.Text("BARCODE"), row.Text("DESCRIP"), row.Number("PRICE1"), row.Int("FOODSTAMP") != 0, row.Int("WIC") != 0, row.Int("TAXABLE") != 0);
    private sealed record Row(IReadOnlyDictionary<string, object?> Values)
    {
        /// <summary>
        /// Text trims all whitespace, while SerialText trims only spaces so other padding
        /// characters survive.
        /// </summary>
        public string Text(string name) => Convert.ToString(Values[name], CultureInfo.InvariantCulture)?.Trim() ?? "";
        public string SerialText(string name) => Convert.ToString(Values[name], CultureInfo.InvariantCulture)?.Trim(' ') ?? "";
        public int Int(string name) => Convert.ToInt32(Values[name], CultureInfo.InvariantCulture);
        public decimal Number(string name) => Convert.ToDecimal(Values[name], CultureInfo.InvariantCulture);
        /// <summary>
        /// A null column yields a null date instead of failing conversion.
        /// </summary>
        public DateOnly? Date(string name) => Values[name] is null ? null : DateOnly.FromDateTime(Convert.ToDateTime(Values[name], CultureInfo.InvariantCulture));
    }
}
