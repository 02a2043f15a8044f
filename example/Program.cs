// Пример: WorkPort находит прибор, записывает первый блок из командной строки и читает все заданные блоки.
using System;
using System.Threading;
using dllWorkPort;
using SettingPribors;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            var wp = new WorkPort();
            var connected = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            // Counts replies that matched the queue head; the program finishes once this reaches
            // one write plus one read per argument.
            int answered = 0;
            byte[] ping = { 0x05, 0x00, 0x23, 0x00, 0x00 };//Проверка связи
            // Checksum over the first four bytes: 0x05+0x23 = 0x28, whose complemented low byte is
            // 0xD7.
            ping[4] = (byte)Func.calcCheckSumm(ping);
            wp._arrConnect = ping;
            wp._verifBitCMD = 0x23;
            wp.Connect += (s, isConnect, port, reply) => { Console.WriteLine("Connect " + port + " " + BitConverter.ToString(reply)); connected.Set(); };
            wp.DisConnect += (s, isConnect) => Console.WriteLine("DisConnect");
            wp.GetPocket += (s, reply, isConnect) =>
            {
                Console.WriteLine("GetPocket " + BitConverter.ToString(reply));
                //Ответ на запрос из головы очереди (та же команда и тот же блок) снимает его с очереди
                ObjPockets head = wp._countQueue > 0 ? (ObjPockets)wp._queue.Peek() : null;
                // A reply of six bytes or fewer is not compared and leaves the queue as it is.
                if (head != null && reply.Length > 5 && reply[2] == head.pocket[2] && reply[5] == head.pocket[5])
                {
                    wp._queue.Dequeue();
                    answered++;
                }
            };
            wp.LastPocket += s => { Console.WriteLine("LastPocket"); if (answered == args.Length + 1) done.Set(); };
            wp.StartThread();
            // If no connection comes within 30 seconds, nothing is queued and the thread is
            // stopped.
            if (connected.WaitOne(30000))
            {
                // The write packet is ten bytes: the block number comes from the first argument,
                // which must parse as a byte, then three data bytes, with the checksum in byte 9.
                byte[] write = { 0x0A, 0x00, 0x2C, 0x00, 0x00, byte.Parse(args[0]), 0x11, 0x22, 0x33, 0x00 };//Запись блока
                write[9] = (byte)Func.calcCheckSumm(write);
                wp.AddPocketWrite(write);
                foreach (string numm in args)
                {
                    // Every argument is read, including the first, so the block just written is
                    // read back.
                    wp.AddPocketRead(int.Parse(numm));
                }
                done.WaitOne(30000);
            }
            wp.StopThread();
        }
    }
}
