namespace rennevex.Pos.Core.Hardware;

/// <summary>
/// Минимальный последовательный транспорт для обмена с устройствами торгового
/// зала (весы / дисплей покупателя). Абстракция над
/// <see cref="System.IO.Ports.SerialPort"/>, чтобы драйверы можно было
/// проверять без железа.
/// </summary>
public interface ISerialTransport : IDisposable
{
    /// <summary>Открыть порт.</summary>
    void Open();

    /// <summary>Очистить буферы RX/TX перед циклом запрос-ответ.</summary>
    void DiscardBuffers();

    /// <summary>Записать <paramref name="count"/> байт из <paramref name="data"/>, начиная с <paramref name="offset"/>.</summary>
    void Write(byte[] data, int offset, int count);

    /// <summary>
    /// Прочитать один байт из буфера приёма.
    /// </summary>
    /// <param name="timeoutMs">Таймаут ожидания, мс.</param>
    /// <returns>Считанный байт (0..255).</returns>
    int ReadByte(int timeoutMs);
}
