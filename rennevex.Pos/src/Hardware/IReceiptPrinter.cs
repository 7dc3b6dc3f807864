namespace rennevex.Pos.Hardware;

/// <summary>Принтер чеков: термопринтер ESC/POS, текстовый файл или заглушка — взаимозаменяемы.</summary>
public interface IReceiptPrinter
{
    string Name { get; }
    Task PrintAsync(ReceiptDoc doc, CancellationToken ct = default);
}
