namespace dllWorkPort
{
    /// <summary>
    /// Запрос на запись данных в прибор
    /// </summary>
    public class sendDataPocket : ObjPockets
    {
        public sendDataPocket(byte[] DataST)
        {
            action = "write";
            pocket = DataST;//Пакет уходит таким, каким его собрал вызывающий
        }
    }
}
