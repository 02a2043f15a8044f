using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Pribor;
using SettingPribors;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dllWorkPort.Tests
{
    /// <summary>
    /// Стенд: WorkPort и прибор на псевдотерминале - программа-заглушка из stubs/ или сам тест (raw).
    /// События WorkPort копятся в events, обработчик GetPocket снимает отвеченный запрос с очереди.
    /// </summary>
    sealed class Stend : IDisposable
    {
        /// <summary>
        /// Gives 05-00-23-00-D7: byte 0 is the length and 0xD7 = ~(05+23) &amp; 0xFF.
        /// </summary>
        public static readonly byte[] ping = Pocket(0x00, 0x23, 0x00);//Проверка связи; ответ прибора совпадает с ней
        public readonly WorkPort wp = new WorkPort();
        public readonly BlockingCollection<string> events = new BlockingCollection<string>();
        public readonly Pty pty;//Псевдотерминал, на котором прибором служит тест
        readonly Process pribor;
        readonly string port;

        public Stend(string port, bool raw = false)
        {
            this.port = port;
            wp._arrConnect = ping;
            wp._verifBitCMD = 0x23;
            wp.Connect += (s, isConnect, p, reply) => events.Add("Connect " + p + " " + BitConverter.ToString(reply));
            wp.DisConnect += (s, isConnect) => events.Add("DisConnect");
            wp.PortNoPribor += s => events.Add("PortNoPribor");
            wp.workTest += (s, isConnect) => events.Add("workTest");
            wp.LastPocket += s => events.Add("LastPocket");
            wp.GetPocket += (s, reply, isConnect) =>
            {
                events.Add("GetPocket " + BitConverter.ToString(reply));
                // Same rule as in the example. Only a reply matching the head request by byte 2
                // and byte 5 removes it, and a reply of 5 bytes or fewer, such as the ping answer,
                // never does.
                ObjPockets head = wp._countQueue > 0 ? (ObjPockets)wp._queue.Peek() : null;
                if (head != null && reply.Length > 5 && reply[2] == head.pocket[2] && reply[5] == head.pocket[5])
                {
                    wp._queue.Dequeue();
                }
            };
            if (raw)
            {
                // The test itself plays the instrument. pribor stays null, so Dispose takes the
                // pty branch.
                pty = new Pty(port);
                return;
            }
            var ready = new BlockingCollection<string>();
            // Pribor.exe is run from the test output folder, with the port name as its argument.
            pribor = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pribor.exe") + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            pribor.OutputDataReceived += (s, e) => ready.Add(e.Data);
            pribor.BeginOutputReadLine();
            // The stub prints the port name once the link exists. Starting WorkPort before that
            // would find no port.
            Next(port, ready);
        }

        /// <summary>
        /// Пакет: длина, байты body, контрольная сумма
        /// </summary>
        public static byte[] Pocket(params byte[] body)
        {
            byte[] pocket = new byte[body.Length + 2];
            pocket[0] = (byte)pocket.Length;
            body.CopyTo(pocket, 1);
            pocket[pocket.Length - 1] = (byte)Func.calcCheckSumm(pocket);
            return pocket;
        }

        /// <summary>
        /// Запустить WorkPort и дождаться связи с прибором
        /// </summary>
        public void Start()
        {
            wp.StartThread();
            Next("Connect " + port);
        }

        /// <summary>
        /// Запустить WorkPort на псевдотерминале теста: ответ на проверку связи уже ждет в порту
        /// </summary>
        public void StartRaw()
        {
            // Written before StartThread, so the answer already waits in the port when the scan's
            // ping goes out.
            pty.Write(ping);
            Start();
            // The ping must be taken off here, or the test's next ReadPocket would get it instead
            // of the request it expects.
            Assert.Equal(ping, pty.ReadPocket(20000));//Проверка связи при поиске порта
        }

        /// <summary>
        /// Прибор ничего не получает: после уже пришедших пакетов порт молчит ms мс
        /// </summary>
        public void AssertQuiet(int ms)
        {
            // First drain whatever has already arrived with timeout 0, then require silence for
            // ms.
            while (pty.ReadPocket(0) != null)
            {
            }
            Assert.Null(pty.ReadPocket(ms));
        }

        /// <summary>
        /// Дождаться события, начинающегося с prefix, пропуская остальные
        /// </summary>
        public string Next(string prefix, BlockingCollection<string> from = null)
        {
            // One 20 s deadline covers all skipped events. Math.Max keeps the TryTake timeout from
            // going below zero, since a negative value other than -1 throws.
            DateTime end = DateTime.Now.AddSeconds(20);
            string e;
            while ((from ?? events).TryTake(out e, (int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds)))
            {
                // OutputDataReceived gives null Data when the stub's output ends.
                if (e != null && e.StartsWith(prefix))
                {
                    return e;
                }
            }
            throw new Xunit.Sdk.XunitException("Нет события " + prefix);
        }

        public void Dispose()
        {
            try
            {
                wp.StopThread();
            }
            catch (NullReferenceException)
            {
                //Поток уже остановлен
            }
            if (pty != null)
            {
                pty.Dispose();
            }
            else
            {
                // Kill gives the stub no chance to run its Dispose, so the link it made is deleted
                // below.
                pribor.Kill();
                pribor.WaitForExit();
                File.Delete(port);
            }
        }
    }
}
