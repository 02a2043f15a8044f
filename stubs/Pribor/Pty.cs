// Заглушка: псевдотерминал вместо последовательного порта прибора. Ведомая сторона видна под именем
// /dev/ttyUSB<N>, которое находит SerialPort.GetPortNames, а ведущая отдается прибору-заглушке или тесту.
using System;
using System.Runtime.InteropServices;

namespace Pribor
{
    public class Pty : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, EINTR = 4;
        struct pollfd { public int fd; public short events, revents; }
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref pollfd fds, UIntPtr nfds, int timeout);
        [DllImport("libc")] static extern int symlink(string target, string linkpath);
        [DllImport("libc")] static extern int unlink(string path);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);

        int master, slave;
        string link;

        /// <param name="link">Имя порта, например /dev/ttyUSB7</param>
        public Pty(string link)
        {
            this.link = link;
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("pty");
            string name = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(name, O_RDWR | O_NOCTTY);//Держим ведомую сторону открытой, чтобы ведущая не читала EIO между открытиями порта
            byte[] termios = new byte[64];
            tcgetattr(slave, termios);
            cfmakeraw(termios);//Без эха и построчной обработки, как у настоящего порта
            tcsetattr(slave, 0, termios);
            unlink(link);
            if (symlink(name, link) != 0)
                throw new InvalidOperationException(link);
        }

        int ReadByte(int timeout)
        {
            var p = new pollfd { fd = master, events = 1 };
            int res;
            while ((res = poll(ref p, (UIntPtr)1, timeout)) < 0 && Marshal.GetLastWin32Error() == EINTR) { }
            byte[] b = new byte[1];
            return res > 0 && (long)read(master, b, (IntPtr)1) == 1 ? b[0] : -1;
        }

        /// <summary>
        /// Прочитать один пакет (длина в младших семи битах первого байта); null если байт не было timeout мс
        /// </summary>
        public byte[] ReadPocket(int timeout)
        {
            int b = ReadByte(timeout);
            if (b < 0)
                return null;
            byte[] pocket = new byte[Math.Max(b & 0x7F, 1)];
            pocket[0] = (byte)b;
            for (int i = 1; i < pocket.Length; i++)
            {
                if ((b = ReadByte(timeout)) < 0)
                    return null;
                pocket[i] = (byte)b;
            }
            return pocket;
        }

        /// <summary>
        /// Записать байты в порт со стороны прибора
        /// </summary>
        public void Write(byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            unlink(link);
            close(slave);
            close(master);
        }
    }
}
