// Заглушка прибора: не настоящий прибор, а программа, которая отвечает на пакеты WorkPort через
// псевдотерминал с именем из командной строки (/dev/ttyUSB<N>); напечатав это имя, он готов.
// Ответ строится из принятого пакета: проверка связи (0x23) - 5 байт с 0x23; запись (0x2C) - данные
// запоминаются под номером блока из байта 5, ответ несет команду и номер блока; любая другая команда -
// чтение блока: ответ несет команду, номер блока и данные, записанные в него последними.
// Пакет с неверной контрольной суммой остается без ответа.
using System;
using System.Collections.Generic;
using SettingPribors;

namespace Pribor
{
    class Program
    {
        static void Main(string[] args)
        {
            var blocks = new Dictionary<byte, byte[]>();//Данные, записанные в блоки
            using (var pty = new Pty(args[0]))
            {
                Console.WriteLine(args[0]);//Прибор готов
                while (true)
                {
                    byte[] pocket = pty.ReadPocket(-1);
                    if (pocket == null)
                        continue;
                    if (pocket.Length < 5 || Func.calcCheckSumm(pocket) != pocket[pocket.Length - 1])
                        continue;
                    if (pocket[2] == 0x23)
                    {
                        pty.Write(Answer(pocket, 4, new byte[0]));
                    }
                    else if (pocket.Length >= 7 && pocket[2] == 0x2C)
                    {
                        blocks[pocket[5]] = new byte[pocket.Length - 7];
                        Array.Copy(pocket, 6, blocks[pocket[5]], 0, pocket.Length - 7);
                        pty.Write(Answer(pocket, 6, new byte[0]));
                    }
                    else if (pocket.Length >= 7)
                    {
                        byte[] data;
                        pty.Write(Answer(pocket, 6, blocks.TryGetValue(pocket[5], out data) ? data : new byte[0]));
                    }
                }
            }
        }

        /// <summary>
        /// Ответ: первые head байт запроса, данные и контрольная сумма; в байте 0 длина ответа
        /// </summary>
        static byte[] Answer(byte[] pocket, int head, byte[] data)
        {
            byte[] answer = new byte[head + data.Length + 1];
            Array.Copy(pocket, answer, head);
            Array.Copy(data, 0, answer, head, data.Length);
            answer[0] = (byte)answer.Length;
            answer[answer.Length - 1] = (byte)Func.calcCheckSumm(answer);
            return answer;
        }
    }
}
