// Stand-in for the network service that watches the traffic of each process and domain, which
// these machines lack. What the service would see is read from a text state file whose path is in
// the NETWORK_SERVICE_STATE environment variable (see network-state.txt beside this file); the
// service counts as connected while that file exists.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace KillerUtils
{
    public class KillerBackgroundWorker : BackgroundWorker
    {
    }
}

namespace KillerService
{
    public class ServiceConnectionStateEventArgs : EventArgs
    {
        public bool Connected { get; set; }
    }

    public interface INetworkInfo
    {
    }

    /// <summary>
    /// A byte count as the service counts it, and its rate in bytes per second between the last two
    /// counts (0 until there are two).
    /// </summary>
    public class BandwidthInfo
    {
        DateTime _time = DateTime.UtcNow;

        public BandwidthInfo(long bandwidth)
        {
            Bandwidth = bandwidth;
        }

        public long Bandwidth { get; private set; }
        public long Rate { get; private set; }

        public void Update(long bandwidth)
        {
            DateTime now = DateTime.UtcNow;
            Rate = (long)((bandwidth - Bandwidth) / (now - _time).TotalSeconds);
            Bandwidth = bandwidth;
            _time = now;
        }
    }

    public interface IProcessDomainInfo
    {
        string Name { get; }
        bool Active { get; set; }
        int ID { get; set; }
        int RuleState { get; set; }
        string Description { get; set; }
        string ImagePath { get; set; }
        int Priority { get; set; }
        long BandwidthLimitUp { get; set; }
        long BandwidthLimitDown { get; set; }
        bool Pinned { get; set; }
        BandwidthInfo BandwidthUp { get; set; }
        BandwidthInfo BandwidthDown { get; set; }
        BandwidthInfo BandwidthDroppedUp { get; }
        BandwidthInfo BandwidthDroppedDown { get; }
        void UpdateBandwidth(long up, long down, long droppedUp, long droppedDown);
    }

    public interface IKillerNetworkService
    {
        event EventHandler<ServiceConnectionStateEventArgs> ServiceConnectionChangedState;
        void Initialize();
        bool ServiceConnected();
        bool GetBandwidthControlEnabled(ref bool bEnabled);
        void RefreshCachedData();
        List<INetworkInfo> GetCurrentlyConnectedNetworkInfoList();
        bool GetProcessDomainlist(bool bActiveOnly, ref List<IProcessDomainInfo> listProcessDomainInfo);
        bool GetPriorityDefault(ref int iPriority);
        bool GetCurrentUploadDownloadLimits(INetworkInfo networkInfo, ref long lUploadLimit, ref long lDownloadLimit);
        bool GetDefaultNetworkInterfaceLimits(out long lUploadLimit, out long lDownloadLimit);
        void Shutdown();
    }

    public static class KillerNetworkServiceFactory
    {
        public static IKillerNetworkService CreateService()
        {
            return new StateFileNetworkService();
        }
    }

    class NetworkInfo : INetworkInfo
    {
        public long UploadLimit;
        public long DownloadLimit;
    }

    class ProcessDomainInfo : IProcessDomainInfo
    {
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public int ID { get; set; }
        public int RuleState { get; set; }
        public string Description { get; set; }
        public string ImagePath { get; set; }
        public int Priority { get; set; }
        public long BandwidthLimitUp { get; set; } = -1;
        public long BandwidthLimitDown { get; set; } = -1;
        public bool Pinned { get; set; }
        public BandwidthInfo BandwidthUp { get; set; }
        public BandwidthInfo BandwidthDown { get; set; }
        public BandwidthInfo BandwidthDroppedUp { get; } = new BandwidthInfo(0);
        public BandwidthInfo BandwidthDroppedDown { get; } = new BandwidthInfo(0);

        public void UpdateBandwidth(long up, long down, long droppedUp, long droppedDown)
        {
            BandwidthUp.Update(up);
            BandwidthDown.Update(down);
            BandwidthDroppedUp.Update(droppedUp);
            BandwidthDroppedDown.Update(droppedDown);
        }
    }

    class StateFileNetworkService : IKillerNetworkService
    {
        class State
        {
            public bool BandwidthControl;
            public int PriorityDefault = 4;
            public long InterfaceUploadLimit = -1;
            public long InterfaceDownloadLimit = -1;
            public List<INetworkInfo> Networks = new List<INetworkInfo>();
            public List<IProcessDomainInfo> Processes = new List<IProcessDomainInfo>();
        }

        State _cachedState;
        bool _bConnected;
        Timer _timer;

        public event EventHandler<ServiceConnectionStateEventArgs> ServiceConnectionChangedState;

        static string StatePath
        {
            get { return Environment.GetEnvironmentVariable("NETWORK_SERVICE_STATE"); }
        }

        /// <summary>
        /// Lines are "BandwidthControl true|false", "PriorityDefault N", "Interface UP DOWN",
        /// "Network NAME UP DOWN" and "Process NAME PRIORITY BYTESUP BYTESDOWN"; '#' starts a comment.
        /// </summary>
        static State Read()
        {
            var state = new State();
            foreach (string line in File.ReadAllLines(StatePath))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                {
                    continue;
                }
                switch (f[0].ToLowerInvariant())
                {
                    case "bandwidthcontrol":
                        state.BandwidthControl = bool.Parse(f[1]);
                        break;
                    case "prioritydefault":
                        state.PriorityDefault = int.Parse(f[1]);
                        break;
                    case "interface":
                        state.InterfaceUploadLimit = long.Parse(f[1]);
                        state.InterfaceDownloadLimit = long.Parse(f[2]);
                        break;
                    case "network":
                        state.Networks.Add(new NetworkInfo { UploadLimit = long.Parse(f[2]), DownloadLimit = long.Parse(f[3]) });
                        break;
                    case "process":
                        state.Processes.Add(new ProcessDomainInfo
                        {
                            Name = f[1],
                            ID = state.Processes.Count + 1,
                            Priority = int.Parse(f[2]),
                            BandwidthUp = new BandwidthInfo(long.Parse(f[3])),
                            BandwidthDown = new BandwidthInfo(long.Parse(f[4])),
                        });
                        break;
                }
            }
            return state;
        }

        /// <summary>
        /// Raises ServiceConnectionChangedState only for a change after the first call, checked
        /// about once a second until Shutdown.
        /// </summary>
        public void Initialize()
        {
            if (_timer != null)
            {
                return;
            }
            _bConnected = File.Exists(StatePath);
            _timer = new Timer(state =>
            {
                bool bConnected = File.Exists(StatePath);
                if (bConnected != _bConnected)
                {
                    _bConnected = bConnected;
                    ServiceConnectionChangedState?.Invoke(this, new ServiceConnectionStateEventArgs { Connected = bConnected });
                }
            }, null, 1000, 1000);
        }

        public bool ServiceConnected()
        {
            return _bConnected;
        }

        public bool GetBandwidthControlEnabled(ref bool bEnabled)
        {
            bEnabled = Read().BandwidthControl;
            return true;
        }

        public bool GetPriorityDefault(ref int iPriority)
        {
            iPriority = Read().PriorityDefault;
            return true;
        }

        public void RefreshCachedData()
        {
            _cachedState = Read();
        }

        public List<INetworkInfo> GetCurrentlyConnectedNetworkInfoList()
        {
            return _cachedState?.Networks;
        }

        /// <summary>
        /// The file lists only active processes and domains, so bActiveOnly changes nothing here.
        /// </summary>
        public bool GetProcessDomainlist(bool bActiveOnly, ref List<IProcessDomainInfo> listProcessDomainInfo)
        {
            if (_cachedState == null)
            {
                return false;
            }
            listProcessDomainInfo.Clear();
            listProcessDomainInfo.AddRange(_cachedState.Processes);
            return true;
        }

        public bool GetCurrentUploadDownloadLimits(INetworkInfo networkInfo, ref long lUploadLimit, ref long lDownloadLimit)
        {
            var network = networkInfo as NetworkInfo;
            if (network == null)
            {
                return false;
            }
            lUploadLimit = network.UploadLimit;
            lDownloadLimit = network.DownloadLimit;
            return true;
        }

        public bool GetDefaultNetworkInterfaceLimits(out long lUploadLimit, out long lDownloadLimit)
        {
            lUploadLimit = _cachedState?.InterfaceUploadLimit ?? -1;
            lDownloadLimit = _cachedState?.InterfaceDownloadLimit ?? -1;
            return _cachedState != null;
        }

        public void Shutdown()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
