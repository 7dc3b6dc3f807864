/*
 * Drives the cashier's sale screen: scanned or typed input is resolved to products through the
 * store, added to an internal Cart, and mirrored into Lines as SaleLineVm rows whose Model points
 * back to the cart line. After each cart change, Recalc copies the cart totals into the bound
 * header properties. The scan picker, weight entry, quick product creation, shift opening and
 * receipt discount are each driven by an Is…Open flag plus confirm and cancel commands. Payment is
 * handed to a PaymentViewModel through PaymentRequested, and its confirmation calls
 * CommitPaymentAsync, which commits through Checkout and resets the receipt. Without AppServices,
 * store lookups, scales and checkout are skipped.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using rennevex.Pos.Core.Logic;
using rennevex.Pos.Core.Models;
using rennevex.Pos.Core.Sync;
using rennevex.Pos.Services;

namespace rennevex.Pos.ViewModels;

// Экран продажи (full_process.html § Экран продажи ASCII):
// шапка (смена/чек) · «Чек» справа (список позиций + итоги) · скан/поиск,
// панель избранных и кнопки З/S/D/P внизу.
public partial class SaleViewModel : ViewModelBase
{
    /// <summary>
    /// HasFavorites is notified only from LoadFavorites, so code that adds to Favorites directly,
    /// as Sample does, raises no change for it.
    /// </summary>
    public bool HasFavorites => Favorites.Count > 0;

    /// <summary>
    /// IsCartEmpty and HasAnyDiscount are derived from ItemCount and Discount; the
    /// OnItemCountChanged and OnDiscountChanged hooks below raise their notifications.
    /// </summary>
    public bool IsCartEmpty => ItemCount == 0;
    public bool HasAnyDiscount => Discount > 0;

    /// <summary>
    /// Callbacks set by the host: PaymentRequested receives the payment modal's view model,
    /// SaleCommitted gets the checkout result after a commit, and the Nav actions are raised by
    /// GoReturn and GoShift; any of them may be null.
    /// </summary>
    public Action<PaymentViewModel>? PaymentRequested;
    public Action<CheckoutService.CommitResult>? SaleCommitted;
    public Action? NavReturnRequested;
    public Action? NavShiftRequested;

    [RelayCommand]
    private void GoReturn() => NavReturnRequested?.Invoke();

    [RelayCommand]
    private void GoShift() => NavShiftRequested?.Invoke();

    /// <summary>
    /// _cart holds the real receipt and Lines only mirrors it, so both must change together.
    /// _parked is a stack, so Resume returns the most recently parked receipt first. _svc is null
    /// in the design-time instance.
    /// </summary>
    private readonly Cart _cart = new();
    private readonly Stack<CartSnapshot> _parked = new();
    private readonly AppServices? _svc;

    /// <summary>
    /// Leaves _svc null; this is the instance Sample uses, and every service-backed path below
    /// checks for it.
    /// </summary>
    public SaleViewModel() { }

    public SaleViewModel(AppServices svc)
    {
        _svc = svc;
        LoadFavorites();
    }

    // === Строки чека ===
    public ObservableCollection<SaleLineVm> Lines { get; } = new();

    // === Избранные (full_process.html § Избранные) ===
    public ObservableCollection<PosProduct> Favorites { get; } = new();

    [ObservableProperty]
    private bool _favoritesOpen = true;

    /// <summary>
    /// Clears first so a repeated call replaces the list rather than appending; at most 12
    /// favorites are requested from the store.
    /// </summary>
    internal void LoadFavorites()
    {
        Favorites.Clear();
        if (_svc is not null)
            foreach (var p in _svc.Store.GetFavorites(12)) Favorites.Add(p);
        OnPropertyChanged(nameof(HasFavorites));
    }

    [RelayCommand]
    private async Task AddFavorite(PosProduct p)
    {
        // Weighed favorites go through the scale or manual weight flow; piece goods are added with
        // quantity 1.
        if (p.IsWeighed) await AddWeighedAsync(p);
        else AddProduct(p, 1);
    }

    [RelayCommand]
    private void ToggleFavorites() => FavoritesOpen = !FavoritesOpen;

    // ScanPicker: один штрихкод → несколько карточек.
    public ObservableCollection<PosProduct> ScanCandidates { get; } = new();

    [ObservableProperty]
    private bool _isScanPickerOpen;

    [ObservableProperty]
    private string _scanPickerCode = "";

    [ObservableProperty]
    private string _scanPickerSubtitle = "";

    // === Итоги и шапка ===
    [ObservableProperty]
    private string _scanInput = "";

    [ObservableProperty]
    private string _shiftNumber = "С-2026-000001";

    [ObservableProperty]
    private string _message = "Отсканируйте товар или введите штрихкод";

    [ObservableProperty]
    private decimal _subtotal;

    [ObservableProperty]
    private decimal _discount;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private int _itemCount;

    [ObservableProperty]
    private SaleLineVm? _selectedLine;

    [ObservableProperty]
    private string _lastReceiptNumber = "—";

    [ObservableProperty]
    private string _lastReceiptInfo = "—";

    [ObservableProperty]
    private int _receiptsInShift;

    partial void OnDiscountChanged(decimal value) => OnPropertyChanged(nameof(HasAnyDiscount));

    partial void OnItemCountChanged(int value) => OnPropertyChanged(nameof(IsCartEmpty));

    /// <summary>
    /// Discount sums line discounts and the cart-wide discount, so the header shows one figure;
    /// ItemCount takes the totals' LineCount.
    /// </summary>
    private void Recalc()
    {
        var totals = _cart.Totals();
        Subtotal = totals.Subtotal;
        Discount = totals.LineDiscounts + totals.CartDiscount;
        Total = totals.Total;
        ItemCount = totals.LineCount;
    }

    public void AddProduct(PosProduct p, decimal qty, decimal? priceOverride = null)
    {
        // When the cart returns a line that already has a row, the row is found by reference to
        // Model and only its quantity is refreshed instead of adding a second row.
        var line = _cart.AddProduct(p, qty, priceOverride);
        var vm = Lines.FirstOrDefault(l => l.Model == line);
        if (vm is not null) vm.Quantity = line.Quantity;
        else
        {
            vm = new SaleLineVm
            {
                ProductId = line.ProductId, Name = line.Name, Unit = line.UnitShort,
                Price = line.UnitPrice, Quantity = line.Quantity, IsWeighed = line.IsWeighed, Model = line,
            };
            // New rows go to the top, so the latest item appears first and Lines runs in reverse
            // of the cart's order, which RebuildLines reproduces.
            Lines.Insert(0, vm);
        }
        SelectedLine = vm;
        UpdateStockWarning(vm);
        Recalc();
        // Weighed goods show the weight, unit and unit price; piece goods show the line's total
        // quantity, e.g. ×3 after the same item is added a third time.
        Message = p.Name + " · " + (p.IsWeighed
            ? $"{qty:0.###} {p.UnitShort} × {line.UnitPrice:N0} ₸/{p.UnitShort}"
            : $"×{line.Quantity:0}");
    }

    // === Ввод веса (весы или вручную) ===
    [ObservableProperty]
    private bool _isWeightEntryOpen;

    [ObservableProperty]
    private decimal? _weightEntryValue;

    [ObservableProperty]
    private string _weightEntryPriceText = "";

    [ObservableProperty]
    private string _weightEntryStatus = "";

    /// <summary>
    /// Holds the product waiting for a weight while the dialog is open; WeightEntryProductName has
    /// no notification of its own, so AddWeighedAsync raises it after setting the product.
    /// </summary>
    private PosProduct? WeightEntryProduct { get; set; }

    public string WeightEntryProductName => WeightEntryProduct?.Name ?? "";

    public async Task AddWeighedAsync(PosProduct p)
    {
        // One scale read is tried first; a positive weight adds the product at once and the dialog
        // never opens. A null, zero or negative reading, or no services, falls through to manual
        // entry.
        decimal? weight = _svc is not null ? await _svc.Scales.TryReadWeightAsync() : null;
        if (weight is > 0) { AddProduct(p, weight.Value); return; }

        WeightEntryProduct = p;
        OnPropertyChanged(nameof(WeightEntryProductName));
        WeightEntryValue = null;
        // Dialog state is reset for this product: empty weight, price per unit, and the scale
        // status text or a fixed not-connected message when there are no services.
        WeightEntryPriceText = $"{p.Price:N0} ₸/{p.UnitShort}";
        WeightEntryStatus = _svc?.Scales.StatusText ?? "Весы не подключены";
        IsWeightEntryOpen = true;
    }

    [RelayCommand]
    private async Task WeightEntryReadScale()
    {
        if (_svc is null) return;
        // The status is refreshed on every read, but the weight field is replaced only by a
        // positive reading, so a failed read keeps what the cashier typed.
        var weight = await _svc.Scales.TryReadWeightAsync();
        WeightEntryStatus = _svc.Scales.StatusText;
        if (weight is > 0) WeightEntryValue = weight;
    }

    [RelayCommand]
    private void WeightEntryConfirm()
    {
        // Needs both a pending product and a weight above zero; otherwise the dialog stays open
        // and only the message changes.
        if (WeightEntryProduct is { } p && WeightEntryValue is { } w && w > 0)
        {
            AddProduct(p, w);
            IsWeightEntryOpen = false;
            WeightEntryProduct = null;
            WeightEntryValue = null;
            return;
        }
        Message = "Укажите вес больше нуля";
    }

    [RelayCommand]
    private void WeightEntryCancel()
    {
        IsWeightEntryOpen = false;
        WeightEntryProduct = null;
        WeightEntryValue = null;
    }

    /// <summary>
    /// Compares the row quantity with store stock, treating unknown stock as 0. Example: stock 2
    /// and quantity 3 give the "на остатке 2 шт" warning; stock 0 or below gives the shorter text;
    /// quantity within stock clears it. Without services the warning is always cleared.
    /// </summary>
    private void UpdateStockWarning(SaleLineVm vm)
    {
        if (_svc is null) { vm.StockWarning = null; return; }
        var stock = _svc.Store.GetStock(vm.ProductId) ?? 0;
        vm.StockWarning = vm.Quantity > stock
            ? (stock <= 0 ? "нет на остатке — уйдёт в минус" : $"на остатке {stock:0.###} {vm.Unit} — уйдёт в минус")
            : null;
    }

    // === Скан / поиск ===
    [RelayCommand]
    private async Task Scan()
    {
        // The input box is cleared before any lookup, so the next scan starts empty even when this
        // one finds nothing.
        var raw = ScanInput.Trim();
        ScanInput = "";
        if (raw.Length == 0) return;

        // The raw string is looked up first and the parser's Lookup code only if the raw string
        // matched nothing; the parser also reports any embedded weight and price.
        var parsed = BarcodeParser.Parse(raw, _svc?.WeightedSettings);
        var matches = _svc?.Store.FindAllByBarcode(raw);
        if (matches is null || matches.Count == 0) matches = _svc?.Store.FindAllByBarcode(parsed.Lookup);

        // Several cards on one code open the picker instead of guessing; PickScanCandidate or
        // ScanPickerCancel close it.
        if (matches is not null && matches.Count > 1)
        {
            ScanCandidates.Clear();
            foreach (var m in matches) ScanCandidates.Add(m);
            ScanPickerCode = parsed.Lookup;
            ScanPickerSubtitle = $"Штрихкод {parsed.Lookup} — несколько карточек";
            IsScanPickerOpen = true;
            Message = $"Штрихкод {parsed.Lookup}: несколько товаров — выберите";
            return;
        }

        var product = matches is not null && matches.Count == 1 ? matches[0] : null;
        // Without a single list match, single-product lookups by raw and then by Lookup are tried.
        product ??= _svc?.Store.FindByBarcode(raw) ?? _svc?.Store.FindByBarcode(parsed.Lookup);

        // Не штрихкод, а текст — ищем по названию.
        if (product is null && raw.Any(char.IsLetter))
        {
            // Input with any letter is treated as a name search capped at 30 results: one hit is
            // used, none ends the scan with a message, several open the picker.
            IReadOnlyList<PosProduct> found = _svc?.Store.SearchByName(raw, 30) ?? Array.Empty<PosProduct>();
            if (found.Count == 1) product = found[0];
            else if (found.Count == 0) { Message = $"По «{raw}» ничего не найдено"; return; }
            else
            {
                ScanCandidates.Clear();
                foreach (var f in found) ScanCandidates.Add(f);
                ScanPickerCode = raw;
                // Hitting the cap of 30 may mean more matches exist, so the subtitle asks to
                // refine the name.
                ScanPickerSubtitle = found.Count >= 30
                    ? $"По «{raw}» больше 30 товаров — уточните название или выберите"
                    : $"По «{raw}» найдено: {found.Count}";
                IsScanPickerOpen = true;
                Message = $"Выберите товар по «{raw}»";
                return;
            }
        }

        // Quick creation is offered only when an API client exists, and it uses the parsed Lookup
        // code rather than the raw input.
        if (product is null)
        {
            if (_svc?.Api is not null)
            {
                QuickCreateBarcode = parsed.Lookup;
                QuickCreateName = "";
                QuickCreatePrice = null;
                IsQuickCreateOpen = true;
                Message = $"Штрихкод {parsed.Lookup} не найден — создайте товар";
            }
            else Message = $"Штрихкод {parsed.Lookup} не найден";
            return;
        }

        // A weighed product without a positive embedded weight goes through the weight flow
        // instead of being added with quantity 1.
        if (product.IsWeighed && !(parsed.IsWeighted && parsed.EmbeddedWeight is > 0))
        {
            await AddWeighedAsync(product);
            return;
        }

        // Embedded weight becomes the quantity, otherwise 1. An embedded price is divided by that
        // quantity to give the unit price, e.g. weight 0.5 and price 345 give 690; the 0.001 floor
        // avoids dividing by a zero weight.
        var qty = parsed.IsWeighted && parsed.EmbeddedWeight is { } ew ? ew : 1m;
        decimal? price = parsed.IsWeighted && parsed.EmbeddedPrice is { } ep ? ep / Math.Max(0.001m, qty) : null;
        AddProduct(product, qty, price);
    }

    // === Открытие смены из кассы ===
    [ObservableProperty]
    private bool _isShiftOpenPromptOpen;

    [ObservableProperty]
    private decimal? _shiftOpenFloat;

    [ObservableProperty]
    private bool _shiftOpenBusy;

    [RelayCommand]
    private void Pay()
    {
        // In design mode the shift check is skipped. Without an open shift, the open-shift prompt
        // appears only when an API client exists; otherwise a message points to the shift screen.
        if (_cart.IsEmpty) { Message = "Чек пуст — нечего оплачивать"; return; }
        if (_svc is not null && !_svc.Checkout.HasOpenShift)
        {
            if (_svc.Api is not null)
            {
                ShiftOpenFloat = null;
                IsShiftOpenPromptOpen = true;
                return;
            }
            Message = "Смена не открыта — F10, откройте смену";
            return;
        }
        OpenPaymentModal();
    }

    [RelayCommand]
    private void ShiftOpenCancel() => IsShiftOpenPromptOpen = false;

    [RelayCommand]
    private async Task ShiftOpenConfirmAsync()
    {
        // The busy flag stops a second confirm while an open is running; a missing retail point
        // closes the prompt.
        if (_svc?.Api is null || ShiftOpenBusy) return;
        var rpId = _svc.Session?.RetailPointId;
        if (rpId is null) { Message = "Нет привязки к точке"; IsShiftOpenPromptOpen = false; return; }
        // ShiftOpenBusy is cleared in finally, so after a null result or an exception the prompt
        // stays open and can be confirmed again. An empty float is sent as 0.
        ShiftOpenBusy = true;
        try
        {
            // Payment then continues without a second click.
            if (await _svc.Checkout.OpenShiftAsync(rpId.Value, ShiftOpenFloat ?? 0) is null)
            { Message = "Не найдена наличная касса (создайте счёт в админке)"; return; }
            IsShiftOpenPromptOpen = false;
            OpenPaymentModal();  // смена открыта — продолжаем в обычный модал оплаты
        }
        catch (Exception ex) { Message = "Не удалось открыть смену: " + ex.Message; }
        finally { ShiftOpenBusy = false; }
    }

    /// <summary>
    /// The modal starts from the current Total, and its OnConfirm routes cash, card and change back
    /// to CommitPaymentAsync. With no host listening, the whole total is committed as cash at once
    /// without awaiting.
    /// </summary>
    private void OpenPaymentModal()
    {
        var vm = new PaymentViewModel { Total = Total };
        vm.OnConfirm = (cash, card, change) => CommitPaymentAsync(cash, card, change);
        if (PaymentRequested is not null) PaymentRequested(vm);
        else _ = CommitPaymentAsync(Total, 0, 0);
    }

    public async Task CommitPaymentAsync(decimal cash, decimal card, decimal change)
    {
        if (_cart.IsEmpty) return;
        // Design mode only clears the receipt and reports a demo payment.
        if (_svc is null)
        {
            _cart.Clear();
            Lines.Clear();
            Recalc();
            Message = "Оплата проведена (демо)";
            return;
        }

        // The receipt is cleared only after CommitAsync returns, so an exception leaves the cart
        // and rows intact for another attempt.
        var result = await _svc.Checkout.CommitAsync(_cart, cash, card, change);
        _cart.Clear();
        Lines.Clear();
        SelectedLine = null;
        Recalc();
        // PendingAfter is shown when the receipt was not pushed right away; a print failure is
        // appended to the message but the sale stays committed.
        Message = result.PushedNow
            ? "Чек проведён и отправлен на сервер"
            : $"Чек проведён (в очереди: {result.PendingAfter})";
        if (!result.Printed && result.PrintError is not null) Message += " · печать не удалась";
        SaleCommitted?.Invoke(result);
    }

    // === Быстрое создание товара ===
    [ObservableProperty]
    private bool _isQuickCreateOpen;

    [ObservableProperty]
    private string _quickCreateBarcode = "";

    [ObservableProperty]
    private string _quickCreateName = "";

    [ObservableProperty]
    private decimal? _quickCreatePrice;

    [ObservableProperty]
    private bool _quickCreateBusy;

    [RelayCommand]
    private async Task QuickCreateConfirmAsync()
    {
        // Same busy guard as shift opening; a blank name is rejected before any request.
        if (_svc?.Api is null || QuickCreateBusy) return;
        if (string.IsNullOrWhiteSpace(QuickCreateName)) { Message = "Укажите название товара"; return; }
        QuickCreateBusy = true;
        try
        {
            var created = await _svc.Api.QuickCreateProductAsync(new QuickCreateProductBody(
                QuickCreateName.Trim(), QuickCreateBarcode, QuickCreatePrice, Weighed: false));
            // The local product comes from the response: a missing unit name falls back to шт,
            // packaging 0 maps to Piece, VAT is fixed at 12, and the price is the first returned
            // price, else the entered price, else 0. On failure the dialog stays open.
            var product = new PosProduct
            {
                Id = created.id,
                Name = created.name,
                Barcodes = new[] { QuickCreateBarcode },
                UnitCode = string.IsNullOrWhiteSpace(created.unitName) ? "шт" : created.unitName,
                Packaging = created.packaging == 0 ? PosPackaging.Piece : (PosPackaging)created.packaging,
                VatPercent = 12,
                VatEnabled = true,
                Price = created.prices?.Count > 0 ? created.prices[0].amount : (QuickCreatePrice ?? 0),
            };
            IsQuickCreateOpen = false;
            AddProduct(product, 1);
        }
        catch (Exception ex) { Message = "Не удалось создать товар: " + ex.Message; }
        finally { QuickCreateBusy = false; }
    }

    [RelayCommand]
    private void QuickCreateCancel()
    {
        // The barcode is kept; the next unknown scan overwrites it.
        IsQuickCreateOpen = false;
        QuickCreateName = "";
        QuickCreatePrice = null;
    }

    [RelayCommand]
    private async Task PickScanCandidate(PosProduct p)
    {
        // The picker is closed and emptied before adding, so a null pick just dismisses it.
        IsScanPickerOpen = false;
        ScanCandidates.Clear();
        if (p is null) return;
        if (p.IsWeighed) await AddWeighedAsync(p);
        else AddProduct(p, 1);
    }

    [RelayCommand]
    private void ScanPickerCancel()
    {
        IsScanPickerOpen = false;
        ScanCandidates.Clear();
    }

    [RelayCommand]
    private void RemoveSelected()
    {
        if (SelectedLine is null) return;
        // Rows without a Model, such as Sample's, are removed from the display only. The first
        // remaining row, the newest, becomes selected.
        if (SelectedLine.Model is not null) _cart.Remove(SelectedLine.Model);
        Lines.Remove(SelectedLine);
        SelectedLine = Lines.FirstOrDefault();
        Recalc();
        Message = "Позиция удалена";
    }

    public void SetLineQuantity(SaleLineVm line, decimal qty)
    {
        if (line.Model is null) return;
        // A quantity of zero or below drops the row from Lines; otherwise the row re-reads the
        // cart's quantity and its stock warning.
        _cart.SetQuantity(line.Model, qty);
        if (qty <= 0) Lines.Remove(line);
        else { line.Quantity = line.Model.Quantity; UpdateStockWarning(line); }
        Recalc();
    }

    /// <summary>
    /// Steps by exactly 1 from the cart quantity, so a weighed line of 1.235 becomes 2.235;
    /// decrementing a line of 1 reaches 0 and removes the row.
    /// </summary>
    [RelayCommand]
    private void IncLine(SaleLineVm line)
    { if (line.Model is not null) SetLineQuantity(line, line.Model.Quantity + 1); }

    [RelayCommand]
    private void DecLine(SaleLineVm line)
    { if (line.Model is not null) SetLineQuantity(line, line.Model.Quantity - 1); }

    [RelayCommand]
    private void RemoveLine(SaleLineVm line)
    {
        if (line.Model is not null) _cart.Remove(line.Model);
        Lines.Remove(line);
        // Selection moves only if the removed row was the selected one.
        if (SelectedLine == line) SelectedLine = Lines.FirstOrDefault();
        Recalc();
    }

    // === Скидка на весь чек (локально, до проведения) ===
    [ObservableProperty]
    private bool _isDiscountPromptOpen;

    [ObservableProperty]
    private decimal? _discountInput;

    [ObservableProperty]
    private string? _discountError;

    /// <summary>
    /// No range check here; the bound on the amount is applied in DiscountConfirm.
    /// </summary>
    public void SetCartDiscount(decimal amount)
    {
        _cart.SetCartDiscount(amount);
        Recalc();
        Message = $"Скидка на чек: {amount:N0} ₸";
    }

    [RelayCommand]
    private void DiscountOpen()
    {
        if (_cart.IsEmpty) { Message = "Чек пуст — скидку дать не на что"; return; }
        // The prompt is prefilled with the current receipt discount only; line discounts stay in
        // their lines and are not offered again as a receipt discount.
        DiscountInput = _cart.CartDiscount > 0 ? _cart.CartDiscount : null;
        DiscountError = null;
        IsDiscountPromptOpen = true;
    }

    [RelayCommand]
    private void DiscountCancel() => IsDiscountPromptOpen = false;

    [RelayCommand]
    private void DiscountConfirm()
    {
        // An empty input means 0. Example: subtotal 2 700 with 60 of line discounts gives a limit
        // of 2 640, so 2 639 is accepted and 2 640 is rejected.
        var amount = DiscountInput ?? 0;
        if (amount < 0) { DiscountError = "Скидка не может быть отрицательной"; return; }
        // The discount must stay strictly below the subtotal less line discounts so the total never
        // reaches zero or below.
        var limit = Subtotal - _cart.Totals().LineDiscounts;
        if (amount >= limit) { DiscountError = $"Скидка должна быть меньше суммы чека ({limit:N0} ₸)"; return; }
        SetCartDiscount(amount);
        IsDiscountPromptOpen = false;
    }

    // === Очистка и отложенные чеки ===
    [RelayCommand]
    private void Clear()
    {
        // Discards the receipt outright; parked receipts are untouched.
        _cart.Clear();
        Lines.Clear();
        SelectedLine = null;
        Recalc();
        Message = "Чек очищен";
    }

    /// <summary>
    /// The demo counter, set only by Sample, is added so the design view shows parked receipts;
    /// Resume checks only the real stack.
    /// </summary>
    public int ParkedCount => _parked.Count + _demoParked;
    public bool HasParked => ParkedCount > 0;

    [RelayCommand]
    private void Park()
    {
        if (_cart.IsEmpty) { Message = "Нечего откладывать"; return; }
        // The snapshot is taken before clearing; the parked counts are computed, so their
        // notifications are raised by hand here and in Resume.
        _parked.Push(_cart.Snapshot());
        _cart.Clear();
        Lines.Clear();
        SelectedLine = null;
        Recalc();
        OnPropertyChanged(nameof(ParkedCount));
        OnPropertyChanged(nameof(HasParked));
        Message = $"Чек отложен (отложенных: {_parked.Count})";
    }

    [RelayCommand]
    private void Resume()
    {
        if (_parked.Count == 0) { Message = "Нет отложенных чеков"; return; }
        // Resuming into a non-empty cart is refused so the current receipt is not overwritten.
        if (!_cart.IsEmpty) { Message = "Сначала завершите или отложите текущий чек"; return; }
        _cart.Restore(_parked.Pop());
        RebuildLines();
        OnPropertyChanged(nameof(ParkedCount));
        OnPropertyChanged(nameof(HasParked));
        Message = "Отложенный чек возвращён";
    }

    /// <summary>
    /// Inserting each cart line at the top reproduces the newest-first order of AddProduct; unlike
    /// AddProduct, line discounts are copied too.
    /// </summary>
    private void RebuildLines()
    {
        Lines.Clear();
        foreach (var l in _cart.Lines)
        {
            Lines.Insert(0, new SaleLineVm
            {
                ProductId = l.ProductId, Name = l.Name, Unit = l.UnitShort, Price = l.UnitPrice,
                Quantity = l.Quantity, Discount = l.Discount, IsWeighed = l.IsWeighed, Model = l,
            });
            UpdateStockWarning(Lines[0]);
        }
        SelectedLine = Lines.FirstOrDefault();
        Recalc();
    }

    // === Демо-режим (только в Design.Sample, чтобы корзина не смешивалась с сессией кассира) ===
    private int _demoParked;

    /// <summary>
    /// Builds a design-time instance with no services; rows have no Model and the totals are set
    /// directly. Example: 560 + 450 + 852.15 + 1 560 = 3 422.15 subtotal, minus 60 gives 3 362.15.
    /// </summary>
    public static SaleViewModel Sample()
    {
        var vm = new SaleViewModel();
        vm.Lines.Add(new SaleLineVm
        {
            ProductId = Guid.NewGuid(), Name = "Хлеб «Семейный» нарезной",
            Unit = "шт", Price = 280, Quantity = 2,
        });
        vm.Lines.Add(new SaleLineVm
        {
            ProductId = Guid.NewGuid(), Name = "Молоко 2.5% 1л", Unit = "шт", Price = 450, Quantity = 1,
        });
        vm.Lines.Add(new SaleLineVm
        {
            ProductId = Guid.NewGuid(), Name = "Яблоки «Апорт» (вес)", Unit = "кг", Price = 690,
            Quantity = 1.235m,
        });
        vm.Lines.Add(new SaleLineVm
        {
            ProductId = Guid.NewGuid(), Name = "Сахар-песок 1кг", Unit = "шт", Price = 520,
            Quantity = 3, Discount = 60, StockWarning = "на остатке 2 шт — уйдёт в минус",
        });
        vm.Subtotal = vm.Lines.Sum(l => l.Price * l.Quantity);

        // Builds favorites without barcodes; the weighed flag picks Weight packaging and the kg
        // unit is passed in by the caller.
        PosProduct Fav(string n, string unit, decimal price, bool weighed) => new()
        {
            Id = Guid.NewGuid(), Name = n, Barcodes = Array.Empty<string>(),
            UnitCode = unit, UnitShort = unit,
            Packaging = weighed ? PosPackaging.Weight : PosPackaging.Piece,
            VatPercent = 12, VatEnabled = true, Price = price, IsFavorite = true,
        };
        vm.Discount = 60;
        vm.Total = decimal.Round(vm.Subtotal - vm.Discount, 2);
        vm.ItemCount = vm.Lines.Count;
        vm.Message = "Чек готов к оплате — F12 Оплата";
        vm.SelectedLine = vm.Lines[3];
        vm.LastReceiptNumber = "№ 000148";
        vm.LastReceiptInfo = "1 250 ₸ · нал";
        vm.ReceiptsInShift = 47;
        // Gives ParkedCount 2 although the real stack is empty.
        vm._demoParked = 2;
        foreach (var f in new[]
        {
            Fav("Хлеб «Семейный»", "шт", 280, false),
            Fav("Молоко 2,5%", "шт", 450, false),
            Fav("Яблоки (вес)", "кг", 690, true),
            Fav("Картофель (вес)", "кг", 280, true),
            Fav("Пакет-майка", "шт", 20, false),
            Fav("Вода 0,5 л", "шт", 150, false),
        }) vm.Favorites.Add(f);
        return vm;
    }
}
