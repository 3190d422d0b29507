using System;
using System.Net.Sockets;
using WebSocketSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace TCPIP
{
    /// <summary>
    /// Wraps a websocket-sharp client and forwards its open, close, error and message events to one
    /// handler each; a ping/response timer pair closes the link when the device stops answering.
    /// </summary>
    public class JWebSocket
    {

        /// <summary>
        /// Shape of a JSON command: a method name plus a list of device/address/value entries.
        /// </summary>
        public class JPacket
        {
            public string method;
            public JLine[] @params;
        }
        public class JLine
        {
            public string device;
            public string address;
            public string value;
        }


        private bool _enablePingTimer = true;

        public bool EnablePingTimer
        {
            get
            {
                return (_enablePingTimer);
            }
            set
            {
                _enablePingTimer = value;
            }
        }

        /// <summary>
        /// Setter ignores zero and negative values, so the stored interval stays positive unless
        /// Connect or Disconnect write the field directly.
        /// </summary>
        private int _pingInterval = 10 * 1000;
        public int PingInterval
        {
            get { return _pingInterval; }
            set {
                if(value > 0)
                    _pingInterval = value; 
            }
        }
        private int _responseInterval = 5 * 1000;
        public int ResponseInterval
        {
            get
            {
                return _responseInterval;
            }
            set
            {
                if (value > 0)
                    _responseInterval = value;
            }
        }

        /// <summary>
        /// While true, ResetPingTimer schedules a one-second deferred reset instead of restarting
        /// the timers at once, which keeps several sends within one second from tripping the
        /// response timeout.
        /// </summary>
        public bool AsyncMode { get; set; } = true;

        /// <summary>
        /// 웹소켓 연결 상태 확인 Property
        /// </summary>
        public bool IsAlive
        {
            get => Ws != null && Ws.IsAlive;
        }
        /// <summary>
        /// 웹소켓 
        /// </summary>
        private WebSocket Ws
        {
            get;
            set;
        }

        /// <summary>
        /// PingTimer - Ping 전송 주기.
        /// PingTimer를 Stop하여 동작.
        /// </summary>
        private Timer PingTimer
        {
            get;
            set;
        }

        /// <summary>
        /// PingResponseTimer - Ping 응답 대기 시간.
        /// </summary>
        private Timer PingResponseTimer
        {
            get;
            set;
        }

        int _pingCount = 0;

        /// <summary>
        /// 생성사에서 Timer 생성.
        /// </summary>
        public JWebSocket()
        {
            // Both timers are Windows Forms timers, so their Tick handlers run on the UI thread
            // and the object needs a message loop; the intervals are read once here, so later
            // property changes do not reach these timers.
            PingTimer = new Timer();
            PingTimer.Interval = _pingInterval;
            PingTimer.Tick += PingTimer_Tick;
            PingResponseTimer = new Timer();
            PingResponseTimer.Interval = _responseInterval;
            PingResponseTimer.Tick += PingResponseTimer_Tick;
        }

        /// <summary>
        /// Event Receiver
        /// </summary>
        EventHandler _OnError = null,
                    _OnClose = null,
                    _OnOpen = null,
                    _OnMessage = null;

        /// <summary>
        /// WebSocket.OnOpen 이벤트 갱신.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOpenEvent(object sender, EventArgs e) => Open(e);

        /// <summary>
        /// WebSocket.OnError 이벤트 갱신.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnErrorEvent(object sender, EventArgs e) => Error(e);
        /// <summary>
        /// WebSocket.OnClose 이벤트 갱신.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCloseEvent(object sender, EventArgs e) => Close(e);
        /// <summary>
        /// WebSocket.OnMessage 이벤트 갱신.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMessageEvent(object sender, EventArgs e) => Message(e);

        /// <summary>
        /// WebSocket 에러 발생시 호출되는 Event.
        /// </summary>
        public event EventHandler OnError
        {
            // Assignment replaces any earlier handler rather than adding to it; only one
            // subscriber is kept. Ws must already exist, so Connect has to run before any event is
            // attached or this throws.
            add
            {
                _OnError = value;
                // Detached first, so a second add does not deliver each error twice.
                Ws.OnError -= OnErrorEvent;
                if (_OnError is null)
                    Ws.OnError -= OnErrorEvent;
                else
                    Ws.OnError += OnErrorEvent;
            }
            // Removing clears the handler whatever delegate is passed, not only the one that was
            // added.
            remove
            {
                _OnError = null;
                Ws.OnError -= OnErrorEvent;
            }
        }
        /// <summary>
        /// ErrorEvent()
        /// </summary>
        /// <param name="e"></param>
        private void Error(EventArgs e)
        {
            _OnError?.Invoke(Ws, e);
        }
        /// <summary>
        /// * CloseEventArgs : WebSocket연결 종료시 호출되는 Event.
        /// </summary>
        public event EventHandler OnClose
        {
            add
            {
                _OnClose = value;
                Ws.OnClose -= OnCloseEvent;
                if (_OnClose is null)
                    Ws.OnClose -= OnCloseEvent;
                else
                    Ws.OnClose += OnCloseEvent;
            }
            remove
            {
                _OnClose = null;
                Ws.OnClose -= OnCloseEvent;
            }
        }
        /// <summary>
        /// CloseEvent()
        /// </summary>
        /// <param name="e"></param>
        private void Close(EventArgs e)
        {
            _OnClose?.Invoke(Ws, e);
        }

        /// <summary>
        /// * OpenEventArgs : WebSocket연결 성공시 호출되는 Event.
        /// </summary>
        public event EventHandler OnOpen
        {
            add
            {
                _OnOpen = value;
                Ws.OnOpen -= OnOpenEvent;
                if (_OnOpen is null)
                    Ws.OnOpen -= OnOpenEvent;
                else
                    Ws.OnOpen += OnOpenEvent;
            }
            remove
            {
                _OnOpen = null;
                Ws.OnOpen -= OnOpenEvent;
            }
        }
        /// <summary>
        /// OpenEvent()
        /// </summary>
        /// <param name="e"></param>
        private void Open(EventArgs e)
        {
            _OnOpen?.Invoke(Ws, e);
        }
        /// <summary>
        /// * MessageEventArgs : WebSocket 메시지 수신시 호출되는 Event.
        /// </summary>
        public event EventHandler OnMessage
        {
            add
            {
                _OnMessage = value;
                Ws.OnMessage -= OnMessageEvent;
                if (_OnMessage is null)
                    Ws.OnMessage -= OnMessageEvent;
                else
                    Ws.OnMessage += OnMessageEvent;
            }
            remove
            {
                _OnMessage = null;
                Ws.OnMessage -= OnMessageEvent;
            }
        }
        /// <summary>
        /// MessageEvent()
        /// </summary>
        /// <param name="e"></param>
        private void Message(EventArgs e)
        {
            _OnMessage?.Invoke(Ws, e);
        }

        public void Disconnect()
        {
            if (Ws == null)
                return;

            // Detaching first means Close below raises no OnClose to the caller.
            Ws.OnError -= OnErrorEvent;
            Ws.OnClose -= OnCloseEvent;
            Ws.OnOpen -= OnOpenEvent;
            Ws.OnMessage -= OnMessageEvent;

            try { Ws.Close(); } catch { }
            finally
            {
                // Runs even if Close throws, leaving the ping state off for any later reuse.
                _enablePingTimer = false;
                _pingInterval = 0;
                _responseInterval = 0;
                AsyncMode = false;
            }
        }
        public void Connect(string ip, string port)
        {
            // A new socket is created on every call and the previous one is not closed; handlers
            // attached to the old socket stay on it, so events must be attached again after
            // reconnecting.
            Ws = new WebSocket($"ws://{ip}:{port}/ws");
            _pingInterval = 0;
            _responseInterval = 0;
            try
            {
                // Returns before the handshake finishes; success or failure arrives later through
                // OnOpen or OnError.
                Ws.ConnectAsync();
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        public void SendPing()
        {
            JObject json = new JObject();
            int key = 0,
                id = 2;
            json["key"] = key;
            json["id"] = id;
            json["method"] = "ping";

            string sendStr = json.ToString(Formatting.None);

            // Throws if Connect has not been called, because Ws is still null.
            Ws.Send(sendStr);
        }
        public  void Send(string json)
        {
            try
            {
                // The reset only applies if a previous send left the flag on; the very first send
                // after construction starts nothing here.
                if(_enablePingTimer)
                    ResetPingTimer();

                AsyncMode = true;
                // Marks traffic as active so PingTimer_Tick skips pinging while sends keep
                // arriving.
                _enablePingTimer = true;
                _pingCount = 0;
                
                Ws.Send(json);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// PingResponseTimer 활성시 동작
        /// Ping 응답이 없는 경우 - Socket 종료.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PingResponseTimer_Tick(object sender, EventArgs e)
        {
            // Clearing the flag stops further pings until the next Send turns it back on.
            _enablePingTimer = false;
            AsyncMode = false;
            _pingCount = 0;

            // 응답 시간 초과로 종료. Ws.Close() 호출시 OnClose 이벤트로 옴.
            Ws.Close(4000, "TCON Response Timeout");
            PingResponseTimer.Stop();
        }
        /// <summary>
        /// PingTimer 활성시 동작.
        /// 데이터를 받지 않고 조회로만 횡단시 Ping => Response Ping.
        /// Response 데이터가 있는 경우 PingTimer 재시작 필요.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PingTimer_Tick(object sender, EventArgs e)
        {
            // Pings only when the link is idle, that is when the flag is off. A null Ws passes
            // this check, and SendPing then throws.
            if ((PingTimer.Enabled == false) || (_enablePingTimer == true) || ((Ws != null) && (Ws.IsAlive == false)))
                return;

            SendPing(); // Ping Message Send.
            PingResponseTimer.Enabled = true;
            PingResponseTimer.Start(); // Ping 응답 시간 기록.
        }
        /// <summary>
        /// PingTimer 재시작.
        /// 데이터가 수신되는 경우 동작.
        /// </summary>
        private void ResetPingTimer()
        {
            if (PingTimer.Enabled == false)
                return;

            if (AsyncMode == false)
            {
                // With the default 10000 ms interval the second branch halves it to 5000 ms; any
                // interval under 4000 ms becomes 1 ms, and the third branch is never reached
                // because everything of 4000 ms or more already takes the second.
                int tickTime = 0;
                // Detaching and re-adding keeps exactly one Tick subscription while the interval
                // is changed.
                PingTimer.Tick -= PingTimer_Tick;
                PingTimer.Stop();
                AsyncMode = true;
                if (PingTimer.Interval < 4000)
                    tickTime = 1;
                else if (PingTimer.Interval >= 2000)
                    tickTime = PingTimer.Interval / 2;
                else
                    tickTime = PingTimer.Interval * 2;
                PingTimer.Tick += new EventHandler(PingTimer_Tick);
                PingTimer.Interval = tickTime;
            }

            // 1초안에 2번 이상 값을 변경하는 경우 
            // 1 => 1초 주기 Timer가 실행되어 Socket 닫아버림.
            // 방지용 Property AsyncMode
            if (AsyncMode)
            {
                // One-shot callback after 1000 ms on a thread-pool thread; it clears AsyncMode and
                // calls this method again, which then takes the restart branch below.
                System.Threading.Timer asyncTimer = new System.Threading.Timer(delegate
                {
                    AsyncMode = false;
                    ResetPingTimer();
                }, null, 1000, 0);
            }
            else
            {
                // Restart path: cancels any pending response timeout and restarts the ping period
                // from zero.
                _enablePingTimer = false;
                PingResponseTimer.Stop();
                if (PingTimer.Enabled)
                {
                    PingTimer.Stop();
                    PingTimer.Start();
                }
            }
        }
        public static explicit operator Socket(JWebSocket v)
        {
            return null;
        }
    }
}
