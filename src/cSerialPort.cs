using System;
using System.IO.Ports;

namespace ServerPort
{
    /// <summary>
    /// Работа с последовательным портом прибора
    /// </summary>
    public class cSerialPort
    {
        SerialPort port;//Системный порт

        /// <summary>
        /// Открыть порт на заданной скорости (8 бит данных, без четности, один стоповый бит)
        /// </summary>
        /// <returns>false если порт открыть не удалось</returns>
        public bool Open(string portName, int baudRate)
        {
            try
            {
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Записать в порт все байты
        /// </summary>
        public void Write(ref byte[] data)
        {
            try
            {
                port.Write(data, 0, data.Length);
            }
            catch
            {
                //Порт отказал: пакет не ушел, пропажу связи заметит счетчик запросов без ответа
            }
        }

        /// <summary>
        /// Прочитать байты, которые уже ждут в порту, не дожидаясь новых
        /// </summary>
        /// <param name="buffer">Буфер для чтения</param>
        /// <param name="isConnect">Сбрасывается если порт отказал</param>
        /// <param name="isCut">Обрезать буфер до прочитанных байт (пустой массив если ничего не пришло)</param>
        public void Read(ref byte[] buffer, ref bool isConnect, bool isCut)
        {
            int count;
            try
            {
                count = Math.Min(port.BytesToRead, buffer.Length);
                if (count > 0)
                {
                    count = port.Read(buffer, 0, count);
                }
            }
            catch
            {
                count = 0;
                isConnect = false;//Порт отказал
            }
            if (isCut)
            {
                Array.Resize(ref buffer, count);
            }
        }

        /// <summary>
        /// Закрыть порт
        /// </summary>
        public void Close()
        {
            port.Close();
        }
    }
}
