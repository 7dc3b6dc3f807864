/*
 * Keeps a point-of-sale terminal's local SQLite copy of the catalog, barcodes, cached stock and a
 * queue of outgoing sales, all through the one connection opened in the constructor. ApplySync
 * writes a server sync response into products, barcodes and stock inside a single transaction, and
 * only then records the server time under the last_sync key. Barcode, name and favorite lookups
 * read products back through Map, which resolves columns by name. Sales enter sale_queue as JSON
 * with status 0, PendingSales reads them back, and MarkSent or MarkFailed moves them to status 1
 * or 2.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using rennevex.Pos.Core.Models;
using rennevex.Shared.Pos.V1;

namespace rennevex.Pos.Core.Data;

/// <summary>
/// SQLite-хранилище кассы: каталог, штрихкоды, очередь продаж, кэш остатков, состояние синхронизации.
/// WAL-режим: чтение и запись не блокируют друг друга.
/// </summary>
public sealed class PosStore : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase, case-insensitive property names. The same options serialize in
    /// EnqueueSale and deserialize in PendingSales, so stored sale JSON round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Every method creates its commands on this one connection, which stays open from the
    /// constructor until Dispose.
    /// </summary>
    private readonly SqliteConnection _cn;

    public PosStore(string dbPath)
    {
        _cn = new SqliteConnection($"Data Source={dbPath};Cache=Shared");
        _cn.Open();
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY;");
        InitSchema();
    }

    /// <summary>
    /// The database exists only while this instance's connection is open and is lost on Dispose.
    /// </summary>
    public static PosStore InMemory() => new(":memory:");

    private void InitSchema()
    {
        // VatPercent, Price and Quantity are stored as TEXT written with the invariant culture and
        // parsed back into decimal, so no precision is lost. Barcodes have no key, so one code may
        // belong to several products and one product may have several codes.
        Exec("""
            CREATE TABLE IF NOT EXISTS products(
                Id TEXT PRIMARY KEY, Name TEXT NOT NULL, NameLower TEXT NOT NULL DEFAULT '', Article TEXT, UnitCode TEXT NOT NULL,
                Packaging INTEGER NOT NULL, VatPercent TEXT NOT NULL, VatEnabled INTEGER NOT NULL,
                Price TEXT NOT NULL DEFAULT '0', IsArchived INTEGER NOT NULL DEFAULT 0, UpdatedAt TEXT,
                IsFavorite INTEGER NOT NULL DEFAULT 0, FavoriteOrder INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS barcodes(Code TEXT NOT NULL, ProductId TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_barcodes_code ON barcodes(Code);
            CREATE INDEX IF NOT EXISTS ix_barcodes_productid ON barcodes(ProductId);
            CREATE INDEX IF NOT EXISTS ix_products_namelower ON products(NameLower);
            CREATE TABLE IF NOT EXISTS sale_queue(
                ClientSaleId TEXT PRIMARY KEY, Json TEXT NOT NULL, Status INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL, Error TEXT);
            CREATE TABLE IF NOT EXISTS kv(Key TEXT PRIMARY KEY, Value TEXT);
            CREATE TABLE IF NOT EXISTS stock(ProductId TEXT PRIMARY KEY, Quantity TEXT NOT NULL, AsOf TEXT);
            """);

        // Миграции, которых нет в CREATE (таблица уже могла существовать): добавляем колонки идемпотентно.
        TryExec("ALTER TABLE products ADD COLUMN IsFavorite INTEGER NOT NULL DEFAULT 0");
        // On a table just created above these two columns already exist, so both ALTERs throw and
        // TryExec swallows the error. They only add columns to tables created without them.
        TryExec("ALTER TABLE products ADD COLUMN FavoriteOrder INTEGER NOT NULL DEFAULT 0");
        // UnitShort is not in the CREATE statement, so this ALTER adds it to fresh and older
        // databases alike. It lands as the last column, which is why Map reads columns by name.
        TryExec("ALTER TABLE products ADD COLUMN UnitShort TEXT NOT NULL DEFAULT 'шт'");
    }

    /// <summary>
    /// Any exception is swallowed here, not only a duplicate-column error.
    /// </summary>
    private void TryExec(string sql) { try { Exec(sql); } catch { /* колонка уже есть */ } }

    /// <summary>Применить дельту синхронизации одной транзакцией.</summary>
    public void ApplySync(PosSyncResponse sync)
    {
        // Only system prices count, and for each product the one with the latest UpdatedAt wins.
        // Example: system prices of 100 at 10:00 and 120 at 11:00 for the same product give 120. A
        // non-system price never enters the map.
        var priceMap = sync.Prices.Where(p => p.IsSystem)
            .GroupBy(p => p.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAt).First().Amount);

        // Everything up to Commit runs in this transaction. If any step throws, the uncommitted
        // transaction is disposed and rolled back, so none of the delta is applied and last_sync
        // stays unchanged.
        using var tx = _cn.BeginTransaction();
        using var up = _cn.CreateCommand();
        up.Transaction = tx;
        // On insert, Price takes $pr, which is "0" when the delta has no price for the product. On
        // update, $hasPrice=0 keeps the stored price, so a card change without a price delta
        // leaves the price alone.
        up.CommandText = """
            INSERT INTO products(Id,Name,NameLower,Article,UnitCode,UnitShort,Packaging,VatPercent,VatEnabled,Price,IsArchived,UpdatedAt,IsFavorite,FavoriteOrder)
            VALUES($id,$n,$nl,$a,$u,$us,$pk,$vp,$ve,$pr,$ar,$up,$fav,$favo)
            ON CONFLICT(Id) DO UPDATE SET Name=$n,NameLower=$nl,Article=$a,UnitCode=$u,UnitShort=$us,Packaging=$pk,VatPercent=$vp,VatEnabled=$ve,
                Price=CASE WHEN $hasPrice=1 THEN $pr ELSE products.Price END, IsArchived=$ar, UpdatedAt=$up, IsFavorite=$fav, FavoriteOrder=$favo;
            """;
        // The parameters are created and prepared once, and the loop below only assigns their
        // values for each product.
        var upP = AddParams(up, "$id", "$n", "$nl", "$a", "$u", "$us", "$pk", "$vp", "$ve", "$pr", "$hasPrice", "$ar", "$up", "$fav", "$favo");
        up.Prepare();

        using var delB = _cn.CreateCommand();
        delB.Transaction = tx;
        delB.CommandText = "DELETE FROM barcodes WHERE ProductId=$id";
        var delBP = AddParams(delB, "$id");
        delB.Prepare();

        using var insB = _cn.CreateCommand();
        insB.Transaction = tx;
        insB.CommandText = "INSERT INTO barcodes(Code,ProductId) VALUES($c,$id)";
        var insBP = AddParams(insB, "$c", "$id");
        insB.Prepare();

        foreach (var p in sync.Products)
        {
            // When the product has no price, price keeps the decimal default 0. That value is used
            // only if this is a new row.
            priceMap.TryGetValue(p.Id, out var price);
            var hasPrice = priceMap.ContainsKey(p.Id);
            var id = p.Id.ToString();

            upP["$id"].Value = id;
            upP["$n"].Value = p.Name;
            // SQLite's built-in LIKE folds case only for ASCII, so names are lowered here and
            // SearchByName lowers its term the same way. This makes searches in non-Latin scripts
            // case-insensitive too.
            upP["$nl"].Value = p.Name.ToLowerInvariant();
            upP["$a"].Value = (object?)p.Article ?? DBNull.Value;
            upP["$u"].Value = p.UnitCode;
            // An empty or whitespace short unit is replaced by the same default that ReadUnitShort
            // falls back to.
            upP["$us"].Value = string.IsNullOrWhiteSpace(p.UnitShort) ? "шт" : p.UnitShort;
            upP["$pk"].Value = p.Packaging;
            upP["$vp"].Value = p.VatPercent.ToString(CultureInfo.InvariantCulture);
            upP["$ve"].Value = p.VatEnabled ? 1 : 0;
            upP["$pr"].Value = price.ToString(CultureInfo.InvariantCulture);
            upP["$hasPrice"].Value = hasPrice ? 1 : 0;
            upP["$ar"].Value = p.IsArchived ? 1 : 0;
            // The round-trip "O" format keeps the full timestamp and its kind as text.
            upP["$up"].Value = p.UpdatedAt.ToString("O");
            upP["$fav"].Value = p.IsFavorite ? 1 : 0;
            upP["$favo"].Value = p.FavoriteOrder;
            up.ExecuteNonQuery();

            // An upserted product's barcodes are replaced as a whole: all old rows are deleted and
            // the current list is inserted. A code dropped on the server therefore disappears
            // locally, and an empty list leaves the product with no barcodes.
            delBP["$id"].Value = id;
            delB.ExecuteNonQuery();
            foreach (var code in p.Barcodes)
            {
                // Codes are normalized the same way as lookup input in FindByBarcode, so a stored
                // "4601-234" matches a scanned "4601234".
                insBP["$c"].Value = OnlyDigitsOrRaw(code);
                insBP["$id"].Value = id;
                insB.ExecuteNonQuery();
            }
        }
        up.Dispose();
        delB.Dispose();
        insB.Dispose();

        // Цена, пришедшая в дельте цен, но без обновления самой карточки товара.
        var upsertedIds = new HashSet<Guid>(sync.Products.Select(p => p.Id));
        // Products upserted above already received their price. For the others only Price is
        // updated, and an Id with no local row matches nothing, so no row is created.
        foreach (var (productId, amount) in priceMap)
        {
            if (upsertedIds.Contains(productId)) continue;
            using var setPrice = _cn.CreateCommand();
            setPrice.Transaction = tx;
            setPrice.CommandText = "UPDATE products SET Price=$pr WHERE Id=$id";
            Bind(setPrice, "$pr", amount.ToString(CultureInfo.InvariantCulture));
            Bind(setPrice, "$id", productId.ToString());
            setPrice.ExecuteNonQuery();
        }

        // Удалённые на сервере товары переводим в архив.
        foreach (var id in sync.DeletedProductIds)
        {
            // Deleted products are archived, not removed. GetProduct still finds them, while
            // barcode, name and favorite lookups and the counts skip them.
            using var archive = _cn.CreateCommand();
            archive.Transaction = tx;
            archive.CommandText = "UPDATE products SET IsArchived=1 WHERE Id=$id";
            Bind(archive, "$id", id.ToString());
            archive.ExecuteNonQuery();
        }

        // Полный снимок — очищаем кэш перед записью,
        // чтобы удалённые на сервере остатки не остались локально.
        if (sync.StocksFullSnapshot)
        {
            using var wipe = _cn.CreateCommand();
            wipe.Transaction = tx;
            wipe.CommandText = "DELETE FROM stock";
            wipe.ExecuteNonQuery();
        }

        if (sync.Stocks.Count > 0)
        {
            var upS = _cn.CreateCommand();
            upS.Transaction = tx;
            upS.CommandText = "INSERT INTO stock(ProductId,Quantity,AsOf) VALUES($id,$q,$ao) ON CONFLICT(ProductId) DO UPDATE SET Quantity=$q, AsOf=$ao";
            var upSP = AddParams(upS, "$id", "$q", "$ao");
            upS.Prepare();
            var delS = _cn.CreateCommand();
            delS.Transaction = tx;
            delS.CommandText = "DELETE FROM stock WHERE ProductId=$id";
            var delSP = AddParams(delS, "$id");
            delS.Prepare();
            foreach (var s in sync.Stocks)
            {
                // В дельте ноль означает удалённый остаток; в полном снимке он значим.
                if (!sync.StocksFullSnapshot && s.Quantity == 0m)
                {
                    // Example: in a delta, quantity 0 for a product removes its row, so GetStock
                    // then returns null. In a full snapshot the same 0 is stored and GetStock
                    // returns 0.
                    delSP["$id"].Value = s.ProductId.ToString();
                    delS.ExecuteNonQuery();
                    continue;
                }
                upSP["$id"].Value = s.ProductId.ToString();
                upSP["$q"].Value = s.Quantity.ToString(CultureInfo.InvariantCulture);
                upSP["$ao"].Value = s.AsOf.ToString("O");
                upS.ExecuteNonQuery();
            }
            upS.Dispose();
            delS.Dispose();
        }

        tx.Commit();
        // last_sync is written after the commit in a separate statement, so it advances only when
        // the data transaction has succeeded.
        SetKv("last_sync", sync.ServerTime.ToString("O"));
    }

    public int ProductCount()
    {
        using var cmd = _cn.CreateCommand();
        // Archived products are not counted.
        cmd.CommandText = "SELECT COUNT(*) FROM products WHERE IsArchived=0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---------------- каталог / штрихкод ----------------

    public PosProduct? FindByBarcode(string code)
    {
        // The query has no ORDER BY, so when several products share this code it does not
        // determine which one is returned. FindAllByBarcode returns all of them.
        var c = OnlyDigitsOrRaw(code);
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = """
            SELECT p.* FROM products p JOIN barcodes b ON b.ProductId=p.Id
                            WHERE b.Code=$c AND p.IsArchived=0 LIMIT 1
            """;
        Bind(cmd, "$c", c);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Все незаархивированные товары с этим штрихкодом (для диалога выбора при коллизии кода между товарами).</summary>
    public IReadOnlyList<PosProduct> FindAllByBarcode(string code)
    {
        var c = OnlyDigitsOrRaw(code);
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = """
            SELECT p.* FROM products p JOIN barcodes b ON b.ProductId=p.Id
                            WHERE b.Code=$c AND p.IsArchived=0
            """;
        Bind(cmd, "$c", c);
        using var r = cmd.ExecuteReader();
        var list = new List<PosProduct>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public IReadOnlyList<PosProduct> GetFavorites(int limit = 12)
    {
        using var cmd = _cn.CreateCommand();
        // Favorites are ordered by FavoriteOrder, with ties broken by Name, and archived products
        // are excluded.
        cmd.CommandText = "SELECT * FROM products WHERE IsFavorite=1 AND IsArchived=0 ORDER BY FavoriteOrder, Name LIMIT $l";
        Bind(cmd, "$l", limit.ToString());
        var list = new List<PosProduct>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Поиск по названию: сначала точное и префиксное совпадения, затем слово/подстрока — так кассир, набрав «кофе», видит нужный товар наверху.</summary>
    public IReadOnlyList<PosProduct> SearchByName(string term, int limit = 50)
    {
        term = (term ?? string.Empty).Trim();
        // A null, empty or whitespace-only term returns an empty list without touching the
        // database.
        if (term.Length == 0) return Array.Empty<PosProduct>();

        using var cmd = _cn.CreateCommand();
        var l = term.ToLowerInvariant();
        // Ranking example for the term "tea": "tea" ranks 0; "tea green" ranks 1; "black tea" and
        // "iced tea mix" rank 2; "herbal teapot" ranks 3; "greentea" ranks 4. Within a rank,
        // shorter names come first, then names in alphabetical order.
        cmd.CommandText = """
            SELECT * FROM products WHERE IsArchived=0 AND NameLower LIKE $sub
                            ORDER BY CASE WHEN NameLower = $eq THEN 0
                                          WHEN NameLower LIKE $pfx THEN 1
                                          WHEN NameLower LIKE $whole OR NameLower LIKE $wholeEnd THEN 2
                                          WHEN NameLower LIKE $word THEN 3 ELSE 4 END,
                                     length(NameLower), NameLower
                            LIMIT $lim
            """;
        Bind(cmd, "$eq", l);
        Bind(cmd, "$pfx", l + "%");
        Bind(cmd, "$word", "% " + l + "%");
        Bind(cmd, "$whole", "% " + l + " %");
        Bind(cmd, "$wholeEnd", "% " + l);
        Bind(cmd, "$sub", "%" + l + "%");
        Bind(cmd, "$lim", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<PosProduct>();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// There is no IsArchived filter, so archived products resolve here too.
    /// </summary>
    public PosProduct? GetProduct(Guid id)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT * FROM products WHERE Id=$id";
        Bind(cmd, "$id", id.ToString());
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    // ---------------- остатки (кэш по последней синхронизации) ----------------

    public decimal? GetStock(Guid productId)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT Quantity FROM stock WHERE ProductId=$id";
        Bind(cmd, "$id", productId.ToString());
        var v = cmd.ExecuteScalar() as string;
        // Returns null when there is no cached row or the text does not parse, which keeps "no
        // known stock" distinct from zero.
        return v != null && decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var q) ? q : null;
    }

    public int NegativeCount()
    {
        using var cmd = _cn.CreateCommand();
        // Quantity is TEXT, so it is cast to REAL to compare it as a number rather than as a
        // string.
        cmd.CommandText = "SELECT COUNT(*) FROM stock s JOIN products p ON p.Id=s.ProductId WHERE p.IsArchived=0 AND CAST(s.Quantity AS REAL) < 0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Самые отрицательные остатки (по кэшу последней синхронизации).</summary>
    public IReadOnlyList<NegativeStockRow> NegativeStocks(int limit = 100)
    {
        using var cmd = _cn.CreateCommand();
        // Sorting by the numeric value ascending puts the most negative quantities first, and
        // limit caps the row count.
        cmd.CommandText = """
            SELECT p.Name, p.UnitCode, s.Quantity FROM stock s JOIN products p ON p.Id=s.ProductId
                            WHERE p.IsArchived=0 AND CAST(s.Quantity AS REAL) < 0
                            ORDER BY CAST(s.Quantity AS REAL) LIMIT $l
            """;
        Bind(cmd, "$l", limit);
        var list = new List<NegativeStockRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Quantities were written with the invariant culture in ApplySync, so they are parsed
            // back the same way.
            var qty = decimal.Parse(r.GetString(2), CultureInfo.InvariantCulture);
            list.Add(new NegativeStockRow(r.GetString(0), r.GetString(1), qty));
        }
        return list;
    }

    // ---------------- очередь продаж ----------------

    public void EnqueueSale(PosSaleDto sale)
    {
        using var cmd = _cn.CreateCommand();
        // With DO NOTHING, enqueuing the same ClientSaleId again keeps the first JSON, timestamp
        // and status, even if that sale was already sent.
        cmd.CommandText = """
            INSERT INTO sale_queue(ClientSaleId,Json,Status,CreatedAt) VALUES($id,$j,0,$t)
                            ON CONFLICT(ClientSaleId) DO NOTHING
            """;
        Bind(cmd, "$id", sale.ClientSaleId.ToString());
        Bind(cmd, "$j", JsonSerializer.Serialize(sale, JsonOptions));
        // A UTC timestamp in "O" format is fixed-width text, so ORDER BY CreatedAt in PendingSales
        // sorts chronologically.
        Bind(cmd, "$t", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<PosSaleDto> PendingSales(int limit = 200)
    {
        using var cmd = _cn.CreateCommand();
        // Only status 0 is returned. Sales marked sent (1) or failed (2) are left out, so this
        // query never hands back a failed sale.
        cmd.CommandText = "SELECT Json FROM sale_queue WHERE Status=0 ORDER BY CreatedAt LIMIT $lim";
        Bind(cmd, "$lim", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<PosSaleDto>();
        while (r.Read())
            list.Add(JsonSerializer.Deserialize<PosSaleDto>(r.GetString(0), JsonOptions)!);
        return list;
    }

    public int PendingCount()
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sale_queue WHERE Status=0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void MarkSent(Guid clientSaleId)
    {
        using var cmd = _cn.CreateCommand();
        // Status 1 takes the sale out of PendingSales and PendingCount. An unknown id updates
        // nothing.
        cmd.CommandText = "UPDATE sale_queue SET Status=1 WHERE ClientSaleId=$id";
        Bind(cmd, "$id", clientSaleId.ToString());
        cmd.ExecuteNonQuery();
    }

    public void MarkFailed(Guid clientSaleId, string error)
    {
        using var cmd = _cn.CreateCommand();
        // Status 2 records the error text, and the row leaves the pending set just as a sent one
        // does.
        cmd.CommandText = "UPDATE sale_queue SET Status=2, Error=$e WHERE ClientSaleId=$id";
        Bind(cmd, "$id", clientSaleId.ToString());
        Bind(cmd, "$e", error);
        cmd.ExecuteNonQuery();
    }

    // ---------------- kv ----------------

    public string? GetKv(string key)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM kv WHERE Key=$k";
        Bind(cmd, "$k", key);
        return cmd.ExecuteScalar() as string;
    }

    public void SetKv(string key, string value)
    {
        using var cmd = _cn.CreateCommand();
        // This is an upsert: a new key is inserted, and an existing key has its value replaced.
        cmd.CommandText = "INSERT INTO kv(Key,Value) VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v";
        Bind(cmd, "$k", key);
        Bind(cmd, "$v", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// RoundtripKind restores the kind stored by the "O" format. A missing key gives a null string,
    /// which fails to parse and yields null.
    /// </summary>
    public DateTime? LastSync() => DateTime.TryParse(GetKv("last_sync"), null, DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>
    /// Field names are scanned instead of calling GetOrdinal, which requires the column to exist. A
    /// missing column or a NULL value yields the default short unit.
    /// </summary>
    private static string ReadUnitShort(SqliteDataReader r)
    {
        // Старая БД может не иметь колонки UnitShort (CREATE TABLE IF NOT EXISTS её не добавит).
        for (int i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), "UnitShort", StringComparison.OrdinalIgnoreCase))
                return r.IsDBNull(i) ? "шт" : r.GetString(i);
        return "шт";
    }

    /// <summary>Порядок колонок в таблице может отличаться от SELECT * (колонки, добавленные миграцией, идут в конец) — достаём по имени, не по ординалу.</summary>
    private static PosProduct Map(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("Id"))),
        Name = r.GetString(r.GetOrdinal("Name")),
        Article = r.IsDBNull(r.GetOrdinal("Article")) ? null : r.GetString(r.GetOrdinal("Article")),
        UnitCode = r.GetString(r.GetOrdinal("UnitCode")),
        UnitShort = ReadUnitShort(r),
        Packaging = (PosPackaging)r.GetInt32(r.GetOrdinal("Packaging")),
        VatPercent = decimal.Parse(r.GetString(r.GetOrdinal("VatPercent")), CultureInfo.InvariantCulture),
        VatEnabled = r.GetInt32(r.GetOrdinal("VatEnabled")) == 1,
        Price = decimal.Parse(r.GetString(r.GetOrdinal("Price")), CultureInfo.InvariantCulture),
        IsArchived = r.GetInt32(r.GetOrdinal("IsArchived")) == 1,
        Barcodes = Array.Empty<string>()
    };

    /// <summary>
    /// Keeps only the digits if there are any. Examples: " 4601-234 " becomes "4601234", "ABC"
    /// stays "ABC", and null becomes an empty string.
    /// </summary>
    private static string OnlyDigitsOrRaw(string s)
    {
        var digits = new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length > 0 ? digits : s ?? string.Empty;
    }

    private void Exec(string sql)
    {
        using var cmd = _cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call adds a new parameter, so this suits one-shot commands; commands run once per row
    /// use AddParams instead.
    /// </summary>
    private static void Bind(SqliteCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>Параметры заранее созданы; в пересоздании per-row параметров нет — только обновление значений.</summary>
    private static Dictionary<string, SqliteParameter> AddParams(SqliteCommand cmd, params string[] names)
    {
        // The returned map lets callers set values by name on parameters that were created once,
        // before Prepare.
        var dict = new Dictionary<string, SqliteParameter>(names.Length);
        foreach (var name in names)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            cmd.Parameters.Add(p);
            dict[name] = p;
        }
        return dict;
    }

    /// <summary>
    /// Disposing closes the shared connection, after which no method of this store can run. For
    /// InMemory this also discards all data.
    /// </summary>
    public void Dispose() => _cn.Dispose();
}
