namespace SettingPribors
{
    /// <summary>
    /// Общие функции для пакетов прибора
    /// </summary>
    public static class Func
    {
        /// <summary>
        /// Контрольная сумма пакета: младший байт инверсии суммы всех байт, кроме последнего
        /// </summary>
        /// <param name="pocket">Пакет, последний байт которого несет контрольную сумму</param>
        public static int calcCheckSumm(byte[] pocket)
        {
            int summ = 0;
            for (int i = 0; i < pocket.Length - 1; i++)
            {
                summ += pocket[i];
            }
            return ~summ & 0xFF;
        }

        /// <summary>
        /// Сравнить два массива побайтно
        /// </summary>
        public static bool comparArr(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length != arr2.Length)
            {
                return false;
            }
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
