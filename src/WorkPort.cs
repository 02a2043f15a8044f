using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.IO;
using System.IO.Ports;
using ServerPort;

namespace dllWorkPort
{
    public class WorkPort
    {
        #region перменные
        Thread tr;//Поток для регулярного засылания данных
        cSerialPort sPort;//Сам класс для работы с портом

        Queue queue = Queue.Synchronized(new Queue());//Очередь пополняет вызывающий, а снимает поток порта
        byte[] resPockets;
        bool isConnect = false;
        bool isNextCommand;
        int currentPokcet = 0;
        int countAttempt = 0;
        int counterIsConnect = 0;//Счетчик запросов связи с главным прибором
        int ind = 0;
        int countError = 0;//количесвто ошибочных пакетов
        byte[] tempPock;//исходная строка которая от счетчика
        byte[] bufferPock = new byte[0];//строка для хранения в ней буфера порта
        int countByte = 0;//количество байт в пакете
        int countCMDforPercent = 0;//есчтчик пакетов
        bool isErrorSettingsRR = false;
        string port = "";
        string actionRW = "";
        string action = "";
        int verifBitCMD;//Здесь будут храниться биты вереификации каманд
        int verifBitNummPockets;//Здесь будут храниться биты из которых мы можем вычислить количество пакетов
        int verifLengthPocket;//Здесь будут храниться байт указывающий что пакет кончился
        int mask = 127;//маска для верификации количества байт
        byte[] pocketNull = new byte[0];
        byte[] arrConnect = new byte[0];//Проверочный пакет
        byte[] testData;
        public StreamWriter _sw { get; set; }//Свойство хранит Trase сообщения
        public Queue _queue { get { return queue; } set { queue = value; } }//Получить или задать очередь пакетов на отправку
        public byte[] _arrConnect { set {arrConnect = value; } }//Проверка связи с прибором
        public string _typePribor { get { return typePribor; } set { typePribor = value; } }// Тип прибора

        public int _countQueue { get { return queue.Count; } }//Количество запросов в очереди

        public int _timeTextPocket { get { return timeTextPocket; } set { timeTextPocket = value; } }////зАДЕРЖКА проверки связи с прибором

        public int _verifBitCMD { set { verifBitCMD = value; } }//Получить биты верификации каманд прибора
        public int _verifBitNummPockets { set { verifBitNummPockets = value; } }//Получить биты из которых можно вычислить количество пакетов
        public int _verifLengthPocket { set { verifLengthPocket = value; } }//Получить байт указывающий что пакет кончился

        public bool _isConnect { get { return isConnect; } set { isConnect = value; } }//Свойство устанавливающие связь тогда когда в проверочном пакете есть ответ
        bool isTestPocket = true;//Признак опрашивать прибор на изьятие или нет
        int timeTextPocket = 1000;//задержка проверки связи с подключеным прибором
        string typePribor = "";//Признак что прбор входит в информационнуюсеть
        bool isTestPock = true;
        int counterNCmd;
        int BaudRate = 38400;

        public delegate void DelegateGetPocket(object source, byte[] resPockets, bool isConnect);
        public event DelegateGetPocket GetPocket;//Пришел новый пакет        
        public delegate void DelegateLastPocket(object source);
        public event DelegateLastPocket LastPocket;//Пересбросить номер последнего пакета
        public delegate void DelegateConnect(object source, bool isConnect, string port, byte[] resPockets);
        public event DelegateConnect Connect;//Установлена связь
        public delegate void DelegateDisConnect(object source, bool isConnect);
        public event DelegateDisConnect DisConnect;//Связь пропала
        public delegate void DelegateTest(object source, bool isConnect);
        public event DelegateTest workTest;
        public delegate void DelegateNoTest(object source, bool isConnect);
        public event DelegateNoTest workNoTest;
        public delegate void DelegatePortNoPribor(object source);
        public event DelegatePortNoPribor PortNoPribor;
        #endregion
        #region Потоки

        public void StartThread()
        {           
            tr = new Thread(findPort);//Потоку назначаем проверку порта на наличие прибора
            tr.Name = "findPort";
            tr.Start();//Запускаем поток       
        }

        public void StopThread()
        {
            if (this.sPort != null)//Защита от исключения, при закрытии порта
            {
                closePort();
            }
            // Abort is called again until the thread has really ended, because an abort may not
            // take effect at once.
            while (tr.IsAlive)//Ждем пока отработает функция закрытия порта
            {
                tr.Abort();//Закрываем поток и тем самым охватываем работу над открытыми портами           
            }
            tr = null;//Обнуляем поток       
        }

        public void PauseThread()
        {
            tr.Suspend();//Пауза в потоке
        }

        public void StartAfterPauseThread()
        {
            tr.Resume();//Возобновление потока
        }

        /// <summary>
        /// Разрешаем запрос состояния подключения для программного обеспечения.
        /// </summary>
        public void onTestPockets()
        {
            isTestPocket = true;
        }

        /// <summary>
        /// Запрещаем запрос состояния подключения для программного обеспечения.
        /// </summary>
        public void offTestPockets()
        {
            isTestPocket = false;
        }
        #endregion        

        #region Добавить пакет в очередь
        /// <summary>
        /// Добавить запрос на очередь
        /// </summary>
        /// <param name="numm"></param>
        public void AddPocketRead(int numm)
        {
            queue.Enqueue(new sendQueryPocket(numm));
        }
        public void AddPocketWrite(byte[] DataST)
        {
            queue.Enqueue(new sendDataPocket(DataST));
        }

        #endregion

        /// <summary>
        /// Узнать есть ли на данный период времени связь с приборм
        /// </summary>
        private bool CheckConnectPribor()
        {
            if (workTest != null)
            {
                workTest(this, isConnect);
            }
            
            bool resNum = false;

            // The reply to this ping is not read here; it is picked up by BildPocket on the next
            // loop. The method always returns false.
            sPort.Write(ref arrConnect);
            Thread.Sleep(100);
            return resNum;
        }

        /// <summary>
        /// Закрыть порт
        /// </summary>
        private void closePort()
        {
            try
            {
                sPort.Close();              
            }
            catch
            {
            }
        }

        /// <summary>
        /// Определить принадлежит ли данный порт к системным
        /// </summary>
        /// <param name="p">Проверяемый порт</param>
        /// <returns></returns>
        private bool isSystemPort(string p)
        {
            bool isPortNum = false;
            // The port name is compared against the names the system lists right now, so a port
            // that has been unplugged gives false.
            string[] ports = SerialPort.GetPortNames();
            foreach (string s in ports)
            {
                if (s == p)
                {
                    isPortNum = true;
                    break;
                }
            }
            return isPortNum;
        }

        /// <summary>
        /// Поиск порта с контроллером прибора
        /// </summary>
        private void findPort()
        {
            testData = new byte[] { 0x84, 0xFF, 0x64, 0x18 };
            while (true)
            {                               
                if (!isConnect)
                {
                    // Each pass that has no connection switches the speed, so all ports are tried
                    // at 115200, then at 38400 on the next pass, and so on. The field starts at
                    // 38400, so the first pass uses 115200.
                    if (BaudRate == 38400)
                    {
                        BaudRate = 115200;
                    }
                    else if (BaudRate == 115200)
                    {
                        BaudRate = 38400;
                    }
                    string[] ports = SerialPort.GetPortNames();
                    bool isFound = false;
                    foreach (string s in ports)
                    {
                        if (isFound)
                        {
                            break;
                        }
                        try
                        {
                            // The previous port is closed before a new one is opened, so only one
                            // port is held open at a time.
                            if (this.sPort != null)//Защита от исключения, при закрытии порта
                            {
                                this.closePort();
                                this.sPort = null;
                            }
                            this.sPort = new cSerialPort();
                            if (sPort.Open(s, BaudRate))//Назначить порт с пробуемой скоростью
                            {
                                byte[] resComm = new byte[200];
                                sPort.Write(ref arrConnect);//Пишем в порт                                 
                                Thread.Sleep(100);
                                // isConnect is passed by reference, so this read can change the
                                // connection flag.
                                sPort.Read(ref resComm, ref isConnect, true);//Читаем из порта
                                int ind = 0;
                                if (resComm.Length != 0)
                                {
                                    for (int i = 0; i < resComm.Length; i++)//Пробегаемся по ВСЕЙ строке полученной
                                    {
                                        if (ind == 0)//Если это новый пакет 
                                        {
                                            // The low seven bits of the first byte give the packet
                                            // length including that byte, so 0x84 gives a length
                                            // of 4 and 0x05 gives 5. A first byte whose low bits
                                            // are zero makes an empty array, and the write to
                                            // index 0 on the next line throws into the catch
                                            // below, which raises DisConnect.
                                            countByte = resComm[i] & mask;
                                            tempPock = new byte[countByte];
                                            tempPock[0] = resComm[i];
                                        }
                                        else
                                        {
                                            tempPock[ind] = resComm[i];
                                        }
                                        ind++;
                                        // A packet is complete only when the count taken from its
                                        // first byte has been reached and its last byte equals the
                                        // checksum of the whole packet; otherwise bytes keep
                                        // filling tempPock.
                                        if (ind == countByte && ind != 0 && SettingPribors.Func.calcCheckSumm(tempPock) == tempPock[tempPock.Length - 1])//Если размер строки совпал и байт контрольной суммы равен контрольной сумме строки, запись нового пакета
                                        {
                                            countByte = 0;
                                            ind = 0;
                                            // A reply equal to testData does not count as the
                                            // instrument answering, so the scan carries on with
                                            // the next bytes and ports.
                                            if (!SettingPribors.Func.comparArr(testData, tempPock))
                                            {
                                                // Byte 2 holds the command code; a match with
                                                // verifBitCMD or 0x23 marks this port as the
                                                // instrument and ends the scan.
                                                if (tempPock[2] == verifBitCMD || tempPock[2] == 0x23)//Если пришел ответ на тестовый запрос
                                                {
                                                    // Connect is raised only after port, isConnect and
                                                    // the counters are set, so handlers see the
                                                    // connected state.
                                                    timeTextPocket = 1000;
                                                    port = s;
                                                    isConnect = true;
                                                    isFound = true;
                                                    onTestPockets();//Если нашли порт слать запросы на тест
                                                    counterIsConnect = 0;
                                                    if (this.Connect != null)
                                                    {
                                                        //Послать посылку сообщений связь установлена и в качестве параметра номер порта на котором работает прибор
                                                        Connect(this, isConnect, port, tempPock);
                                                    }
                                                    break;
                                                }
                                                else
                                                {
                                                    if (this.DisConnect != null)
                                                    {
                                                        DisConnect(this, isConnect);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    if (this.PortNoPribor != null)
                                    {
                                        PortNoPribor(this);
                                    }
                                }
                            }
                            else if (this.DisConnect != null)
                            {
                                DisConnect(this, isConnect);
                            }
                        }
                        catch 
                        {
                            if (this.DisConnect != null)
                            {
                                DisConnect(this, isConnect);
                            }
                        }
                    }
                }
                else
                {
                    int resNum = BildPocket();
                    // A zero from BildPocket with no permission to send next counts as a missed
                    // reply: the ping delay drops to 100 ms and both counters grow. BildPocket
                    // always returns 0 in the code shown, so only isNextCommand picks the branch.
                    if (resNum == 0 && !isNextCommand)//Если был ответ или мы еще должны обработать запрос идем дальше
                    {
                        timeTextPocket = 100;
                        Thread.Sleep(20);
                        countAttempt++;
                        counterIsConnect++;
                    }
                    else
                    {
                        timeTextPocket = 1000;
                        countAttempt = 0;
                        counterIsConnect = 0;
                    }
                    // A queued request is sent only after a reply or after BildPocket gives up
                    // waiting, both of which set isNextCommand. The request stays at the head of
                    // the queue until a reply arrives.
                    if (queue.Count != 0 && isNextCommand)// Проверка на наличие пакетов в очереди 
                    {
                        actionRW = ((ObjPockets)(queue.Peek())).action;
                        try
                        {
                            // Bytes 5 = 0x37 and 8 = 1 start a write to the gauges; the extra
                            // second is waited before sending.
                            if (((ObjPockets)(queue.Peek())).pocket.Length >= 9 && ((ObjPockets)(queue.Peek())).pocket[5] == 0x37 && ((ObjPockets)(queue.Peek())).pocket[8] == 1)//Если началась запись в вакуумметры 
                            {
                                Thread.Sleep(1000);//Задержка ответа на 1000 ms                                                             
                            }
                            // For the "GAuto" type a request goes out only after the previous test
                            // reply; when that reply was lost, a ping goes out instead, and its reply lets
                            // the request go out again. For other types it is sent each time this branch runs.
                            if (typePribor == "GAuto")
                            {                                
                                if (isTestPock)//признак что мы ответили на тестовый запрос(ping)
                                {
                                    ((ObjPockets)queue.Peek()).ExecuteSend(sPort);//Отсылаем запрос из очереди пока может
                                }
                                else
                                {
                                    CheckConnectPribor();//Ответ потерян: проверка связи, ее ответ разрешит запрос
                                }
                            }
                            else
                            {
                                ((ObjPockets)queue.Peek()).ExecuteSend(sPort);//Отсылаем запрос из очереди пока может
                            }
                            isNextCommand = false;//запрещаем отправку следующего пакета
                            isTestPock = false;//Запости признак испольуем результат записанный в очередь                                                  
                            currentPokcet = ((ObjPockets)queue.Peek()).pocket[5];
                            // A packet with command 0x2c and bytes 5..7 = 00 04 09 waits ten
                            // seconds after it is sent.
                            if (((ObjPockets)queue.Peek()).pocket[2] == 0x2c && ((ObjPockets)queue.Peek()).pocket[5] == 0x00 && ((ObjPockets)queue.Peek()).pocket[6] == 0x04 && ((ObjPockets)queue.Peek()).pocket[7] == 0x09)
                                Thread.Sleep(10000);//Задержка ответа на 10000 ms
                            //Если есть сообщение об окончании записи уставок в преобразователи 
                            if (actionRW == "write" && ((ObjPockets)(queue.Peek())).pocket[2] == 0x2c && ((ObjPockets)(queue.Peek())).pocket[5] == 0x00 && ((ObjPockets)(queue.Peek())).pocket[6] == 0x03)
                            {
                                queue.Dequeue();
                                action = "";
                                isConnect = false;
                                if (this.DisConnect != null)
                                {
                                    DisConnect(this, isConnect);
                                }
                            }
                            // Five or more missed replies while requests are queued are taken as
                            // loss of the instrument.
                            if (counterIsConnect >= 5)//Если было пять и более запросов обнуляем счетчик и сообщаем о том что связи нет 
                            {
                                counterIsConnect = 0;
                                isConnect = false;
                                if (this.DisConnect != null)
                                {
                                    DisConnect(this, isConnect);
                                }
                            }
                        }
                        catch
                        { }
                        if (this.workNoTest != null)
                        {
                            workNoTest(this, isConnect);
                        }
                    }
                    else if (queue.Count == 0)
                    {
                        // With an empty queue, three missed replies already count as lost, fewer
                        // than the five allowed while requests are being sent.
                        if (counterIsConnect > 2)
                        {
                            counterIsConnect = 0;
                            isConnect = false;
                            if (this.DisConnect != null)
                            {
                                DisConnect(this, isConnect);
                            }
                        }
                        // With an empty queue, the instrument is pinged and its reply awaited, then the
                        // loop waits timeTextPocket: 1000 ms after a reply, 100 ms after a miss. With
                        // the watch off no reply is awaited, so silence is not counted as a miss.
                        if (isTestPocket)
                        {
                            isNextCommand = false;
                            CheckConnectPribor();//Проверка на связь 
                        }
                        Thread.Sleep(timeTextPocket);                    
                    }
                }
            }
        }
        
        /// <summary>
        /// Формирование пакета из получамой строки
        /// </summary>
        private int BildPocket()
        {
            int resNomm = 0;
            try
            {
                // The port object is locked while reading and parsing, and the lock is released
                // even when parsing throws.
                lock (sPort)
                {
                    byte[] resComm = new byte[200];//Буфер для чтения из порта
                    sPort.Read(ref resComm, ref isConnect, true);//Читаем из порта
                    if (resComm.Length != 0)
                    {
                        byte[] resPockets;
                        // Every complete packet found in the buffer is handled in turn, and
                        // resComm is emptied so it is not appended a second time.
                        while ((resPockets = AddPockInBuffer(resComm)).Length > 0)
                        {
                            resComm = new byte[0];
                            if (resPockets.Length != 0)
                            {
                                isNextCommand = true;
                                isTestPock = false;
                                AnalizPocket(resPockets);
                            }
                            else
                            {
                                if (counterNCmd > 5)
                                {
                                    isNextCommand = true;                                  
                                    isTestPock = false;                                   
                                    counterNCmd = 0;
                                    return 0;//Нет пакетов можно еще что-то пробывать
                                }
                                else
                                {
                                    counterNCmd++;
                                    isTestPock = true;
                                    BildPocket();
                                }
                            }
                        }
                    }
                    else
                    {
                        // After more than five empty reads, sending the next request is allowed so
                        // the queue does not stall without a reply.
                        if (counterNCmd > 5)
                        {
                            isNextCommand = true;
                            counterNCmd = 0;
                        }
                        counterNCmd++;
                    }
                }
            }
            catch (Exception)
            { ind = 0; }
            return resNomm;//Все окей
        }

        /// <summary>
        /// Добавить новый пакет в буфер
        /// </summary>
        /// <param name="pock"></param>
        /// <returns></returns>
        private byte[] AddPockInBuffer(byte[] pock)
        {
            byte[] arrBuf = new byte[0];
            int sizeArrBuf = bufferPock.Length;
            byte[] tempBufferPock = new byte[sizeArrBuf];
            Array.Copy(bufferPock, 0, tempBufferPock, 0, tempBufferPock.Length);

            // A packet that starts with length 5 and command 0x23 throws away any bytes left in
            // the buffer, so the data starts again from it. A read shorter than three bytes, and
            // the empty array with which BildPocket asks for the next packet, are appended.
            if (pock.Length > 2 && pock[0] == 0x05 && pock[2] == 0x23)
            {
                bufferPock = new byte[pock.Length];
                Array.Copy(pock, 0, bufferPock, 0, pock.Length);
            }
            else
            {
                bufferPock = new byte[sizeArrBuf + pock.Length];
                Array.Copy(tempBufferPock, 0, bufferPock, 0, tempBufferPock.Length);
                Array.Copy(pock, 0, bufferPock, sizeArrBuf, pock.Length);
            }
            // The buffer is searched for the first offset that holds a whole packet with a valid
            // checksum. The packet and any bytes in front of it are then removed from the buffer.
            for (int i = 0; i < bufferPock.Length; i++)
            {
                
                int countByte = bufferPock[i] & mask;//Количество байт в пакете
                byte[] pocket = new byte[countByte];
                // The test is made against the whole buffer length, not against the bytes left
                // after offset i. A length that runs past the end throws in Array.Copy, and
                // BildPocket catches it.
                if (bufferPock.Length >= countByte)
                {
                    Array.Copy(bufferPock, i, pocket, 0, countByte);
                    int check = SettingPribors.Func.calcCheckSumm(pocket);
                    if (i + countByte - 1 >= 0 && check == bufferPock[i + countByte - 1])
                    {
                        arrBuf = new byte[pocket.Length];
                        Array.Copy(pocket, 0, arrBuf, 0, pocket.Length);
                        //Удаляем  я пакет из буфера
                        tempBufferPock = new byte[bufferPock.Length];
                        sizeArrBuf = bufferPock.Length;
                        Array.Copy(bufferPock, 0, tempBufferPock, 0, tempBufferPock.Length);
                        bufferPock = new byte[sizeArrBuf - i - pocket.Length];
                        Array.Copy(tempBufferPock, i + pocket.Length, bufferPock, 0, tempBufferPock.Length - i - pocket.Length);
                        break;
                    }
                    continue;
                }
                // A length byte larger than the buffer means the packet has not fully arrived yet,
                // so an empty result is returned and the bytes are kept for the next read.
                arrBuf = new byte[0];
                break;
            }
            return arrBuf;
        }

        /// <summary>
        /// Анализ пришедшего пакета
        /// </summary>
        /// <param name="resByte">Строка в байтах</param>
        private void AnalizPocket( byte[] resByte)
        {
            // A bad checksum still permits the next send, and the request stays at the head of the
            // queue, so it is sent again.
            if (SettingPribors.Func.calcCheckSumm(resByte) == resByte[resByte.Length - 1])
            {
                if (this.GetPocket != null)
                {
                    this.GetPocket(this, resByte, isConnect);
                }
                isNextCommand = true;
                isTestPock = true;
                // LastPocket fires only when the queue is already empty at the moment a valid
                // packet arrives.
                if (queue.Count == 0 && this.LastPocket != null)
                {
                    this.LastPocket(this);
                }
            }
            else
            {
                isNextCommand = true;//Остаемся на том же запросе
            }
        }
    }
}
