namespace dllWorkPort
{
    /// <summary>
    /// Запрос на чтение блока из прибора
    /// </summary>
    public class sendQueryPocket : ObjPockets
    {
        const byte cmdRead = 0x2B;//Команда чтения блока

        /// <param name="numm">Номер блока</param>
        public sendQueryPocket(int numm)
        {
            action = "read";
            pocket = new byte[7];
            pocket[0] = (byte)pocket.Length;//Длина пакета
            pocket[2] = cmdRead;
            pocket[5] = (byte)numm;
            pocket[6] = (byte)SettingPribors.Func.calcCheckSumm(pocket);
        }
    }
}
