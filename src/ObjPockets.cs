using ServerPort;

namespace dllWorkPort
{
    /// <summary>
    /// Запрос в очереди на отправку прибору
    /// </summary>
    public abstract class ObjPockets
    {
        public string action;//"read" - чтение, "write" - запись
        public byte[] pocket;//Пакет, который уходит в порт

        /// <summary>
        /// Отослать пакет в порт
        /// </summary>
        public void ExecuteSend(cSerialPort port)
        {
            port.Write(ref pocket);
        }
    }
}
