/*
 * Polls the network service about once a second on a background worker. It sends telemetry when
 * download use by processes at different priorities passes 90% of the limit, or when the upload or
 * download limit changes. The constructor hooks the service's connection event and starts or stops
 * the worker from the current state; a reconnect starts it again and a disconnect cancels it and
 * clears the process list. Each pass refreshes the service cache, takes the first connected
 * network, fetches the process list under a lock and runs AnalyzeActivity. AnalyzeActivity merges
 * entries by name into a dictionary kept across passes, and each report kind is throttled by a
 * shared number of seconds.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using KillerUtils;
using KillerService;

namespace SmartByteTelemetry
{
    class SmartbyteActivityMonitor
    {
        /// <summary>
        /// Created once when the type loads and shared by all instances; Form1 shuts it down on
        /// close.
        /// </summary>
        public static IKillerNetworkService _IKillerNetworkService = KillerService.KillerNetworkServiceFactory.CreateService();

        /// <summary>
        /// Each poll fills this in, and while it is false a pass only sleeps.
        /// </summary>
        static private bool _bBandwidthControlEnabled = false;

        /// <summary>
        /// The minimum gap in seconds between two reports of the same kind; 600 allows at most one
        /// every ten minutes.
        /// </summary>
        static int _iSecondsReportingFrequency = 600;

        /// <summary>
        /// The first network in the connected list, or null when that list is empty; it is passed
        /// to the limit query.
        /// </summary>
        INetworkInfo _networkInfoConnected;
        int _iNumberNetworksConnected;
        KillerBackgroundWorker _backgroundWorker = new KillerBackgroundWorker();
        bool _bRestartBackgroundThread = false;

        List<IProcessDomainInfo> _listProcessDomainInfo = new List<IProcessDomainInfo>();
        // GetProcessDomainlist may replace the list, so the lock is on an object of its own.
        readonly object _lockProcessDomainInfo = new object();
        /// <summary>
        /// Entries are keyed by process name and kept across polls, so each stored entry keeps its
        /// bandwidth objects from pass to pass.
        /// </summary>
        Dictionary<string, IProcessDomainInfo> _dictionaryNameToProcessDomainInfo = new Dictionary<string, IProcessDomainInfo>();

        Form1 _form = null;

        /// <summary>
        /// This stands in for any process whose Priority is -1, and it is refreshed from the
        /// service on each connect.
        /// </summary>
        int _PriorityDefault = 4;
        /// <summary>
        /// Limits seen on the previous pass; -1 means unknown and suppresses the change report.
        /// </summary>
        long _lUploadLimit = -1;
        long _lDownloadLimit = -1;

        delegate void InvokeDelegate();

        const long _lPercentDownloadToReport = 90;
        const bool _bRequireMultiplePrioritiesToHaveBandwidth = true;

        /// <summary>
        /// Both times start at construction, so neither report can go out within the first
        /// reporting interval.
        /// </summary>
        DateTime _dateTimeLastReported_BandwidthChanged = DateTime.Now;
        DateTime _dateTimeLastReported_Over90BandwidthPercentUsage = DateTime.Now;

        internal SmartbyteActivityMonitor(Form1 f)
        {
            _form = f;

            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(_backgroundWorker_ProgressChanged);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

            _IKillerNetworkService.ServiceConnectionChangedState += Service_ConnectionChangedState;
            _IKillerNetworkService.Initialize();

            if (_IKillerNetworkService.ServiceConnected())
            {
                ServiceConnected();
            }
            else
            {
                ServiceDisconnected();
            }
        }

        static public void SetSecondsReportingFrequency(int iSecondsReportingFrequency)
        {
            _iSecondsReportingFrequency = iSecondsReportingFrequency;
        }

        static public int GetSecondsReportingFrequency()
        {
            return _iSecondsReportingFrequency;
        }

        void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Uses the same lock as StartBackgroundThread, so the restart flag set there is read
            // consistently; the worker restarts only when that method found it still busy.
            lock (_backgroundWorker)
            {
                if (_bRestartBackgroundThread)
                {
                    StartBackgroundThread();
                }
            }
        }

        void UpdateConnectedNetworkInformation()
        {
            // A null list leaves the previous network and count in place, while an empty list sets
            // the network to null.
            var networksConnected = _IKillerNetworkService.GetCurrentlyConnectedNetworkInfoList();
            if (networksConnected != null)
            {
                _iNumberNetworksConnected = networksConnected.Count;
                _networkInfoConnected = null;
                if (networksConnected.Count > 0)
                {
                    _networkInfoConnected = networksConnected[0]; // take first network
                }
            }
        }

        void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var backgroundWorker = sender as BackgroundWorker;
            if (backgroundWorker != null)
            {
                // The loop ends only on cancellation, and an exception from the service is
                // swallowed so one failing pass does not end polling.
                while (!backgroundWorker.CancellationPending)
                {
                    try
                    {
                        // Passed by ref, so the static field itself takes the service's answer.
                        _IKillerNetworkService.GetBandwidthControlEnabled(ref _bBandwidthControlEnabled);
                        if (_bBandwidthControlEnabled)
                        {
                            // We are online, lets tell the network service to refresh its cache of info.
                            _IKillerNetworkService.RefreshCachedData();
                            
                            UpdateConnectedNetworkInformation();

                            lock (_lockProcessDomainInfo)
                            {
                                // The list is passed by ref and may be replaced, which is why the
                                // lock is a separate object. Analysis runs inside the lock, so a
                                // disconnect cannot clear the list part-way through.
                                if (_IKillerNetworkService.GetProcessDomainlist(true, ref _listProcessDomainInfo))
                                {
                                    AnalyzeActivity();
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    // A one-second pause between passes, after a failure as well.
                    Thread.Sleep(1000);
                }
            }
        }

        public void Shutdown()
        {
            StopBackgroundThread();
        }

        void StartBackgroundThread()
        {
            // Called again on reconnect; a previous worker that has not yet seen its cancellation
            // and finished is started again when it completes.
            lock (_backgroundWorker)
            {
                // IsBusy means an earlier run has not finished yet, and the flag makes its
                // completion call this method again.
                _bRestartBackgroundThread = _backgroundWorker.IsBusy;
                if (!_bRestartBackgroundThread)
                {
                    _backgroundWorker.RunWorkerAsync();
                }
            }
        }

        void StopBackgroundThread()
        {
            // The flag is cleared first so a finishing worker is not restarted, and CancelAsync
            // only asks the loop to stop; the loop notices within about a second.
            _bRestartBackgroundThread = false;
            _backgroundWorker.CancelAsync();
        }

        void ServiceConnected()
        {
            if (_IKillerNetworkService != null) // make sure that our service is still valid ( most likely application is beign created, or dll is re-inintializing).
            {
                // Refreshed on each connect before the worker starts, so analysis uses the
                // service's current default.
                _IKillerNetworkService.GetPriorityDefault(ref _PriorityDefault);
            }

            StartBackgroundThread();
        }

        void ServiceDisconnected()
        {
            lock (_lockProcessDomainInfo)
            {
                // Clearing under the lock waits for any analysis in progress.
                _listProcessDomainInfo.Clear();
            }
            StopBackgroundThread();
        }

        void Service_ConnectionChangedState(object sender, ServiceConnectionStateEventArgs serviceconnectionStateEventArgs)
        {
            // A null event argument is ignored.
            if (serviceconnectionStateEventArgs != null)
            {
                if (serviceconnectionStateEventArgs.Connected)
                {
                    ServiceConnected();
                }
                else
                {
                    ServiceDisconnected();
                }
            }
        }

        /// <summary>
        /// A limit of -1 from the current network is replaced by the default interface maximum. The
        /// result is then the success of that second call, and the limit stays -1 when it fails.
        /// </summary>
        bool GetUploadDownloadLimits(out long lUploadLimit, out long lDownloadLimit)
        {
            lUploadLimit = -1;
            lDownloadLimit = -1;

            // Example: current limits of -1 up and 5000 down, with defaults of 1000 and 8000, give
            // 1000 and 5000. If the default call fails, the result is -1 and 5000 with false.
            bool bSucceeded = _IKillerNetworkService.GetCurrentUploadDownloadLimits(_networkInfoConnected, ref lUploadLimit, ref lDownloadLimit);

            if (bSucceeded)
            {
                if (lUploadLimit == -1 || lDownloadLimit == -1)
                {
                    long lUploadMax, lDownloadMax;
                    bSucceeded = _IKillerNetworkService.GetDefaultNetworkInterfaceLimits(out lUploadMax, out lDownloadMax);

                    if (lUploadLimit == -1 && bSucceeded)
                    {
                        lUploadLimit = lUploadMax;
                    }

                    if (lDownloadLimit == -1 && bSucceeded)
                    {
                        lDownloadLimit = lDownloadMax;
                    }
                }
            }
            return bSucceeded;
        }

        void UpdateItem(IProcessDomainInfo processDomainInfoExisting, IProcessDomainInfo processDomainInfoNew)
        {
            processDomainInfoExisting.Active = processDomainInfoNew.Active;
            processDomainInfoExisting.ID = processDomainInfoNew.ID;
            processDomainInfoExisting.RuleState = processDomainInfoNew.RuleState;
            processDomainInfoExisting.Description = processDomainInfoNew.Description;
            processDomainInfoExisting.ImagePath = processDomainInfoNew.ImagePath;

            // The stored entry's bandwidth objects take the new readings through UpdateBandwidth
            // rather than being replaced.
            processDomainInfoExisting.UpdateBandwidth(
                processDomainInfoNew.BandwidthUp.Bandwidth,
                processDomainInfoNew.BandwidthDown.Bandwidth,
                processDomainInfoNew.BandwidthDroppedUp.Bandwidth,
                processDomainInfoNew.BandwidthDroppedDown.Bandwidth);

            processDomainInfoExisting.Priority = processDomainInfoNew.Priority;
            processDomainInfoExisting.BandwidthLimitUp = processDomainInfoNew.BandwidthLimitUp;
            processDomainInfoExisting.BandwidthLimitDown = processDomainInfoNew.BandwidthLimitDown;
            processDomainInfoExisting.Pinned = processDomainInfoNew.Pinned;

            // Keep the previous bandwidth info for an existing item, so past and current bandwidth stay accessible.
            processDomainInfoNew.BandwidthUp = processDomainInfoExisting.BandwidthUp;
            processDomainInfoNew.BandwidthDown = processDomainInfoExisting.BandwidthDown;
        }

        void UpdateDictionaryOfKnownProcessDomainInfos(List<IProcessDomainInfo> listProcessDomainInfo)
        {
            // This copy starts with every known name and loses each one seen in this poll, so the
            // names left over are removed afterwards. A name repeated within one poll is added
            // once and then updated by its later copy.
            Dictionary<string, IProcessDomainInfo> previousDictionaryEntries = new Dictionary<string, IProcessDomainInfo>(_dictionaryNameToProcessDomainInfo);

            foreach (IProcessDomainInfo processDomainInfoNew in listProcessDomainInfo)
            {
                IProcessDomainInfo processDomainInfoExisting = null;
                if (_dictionaryNameToProcessDomainInfo.TryGetValue(processDomainInfoNew.Name, out processDomainInfoExisting))
                {
                    UpdateItem(processDomainInfoExisting, processDomainInfoNew);
                    previousDictionaryEntries.Remove(processDomainInfoNew.Name);
                }
                else
                {
                    _dictionaryNameToProcessDomainInfo.Add(processDomainInfoNew.Name, processDomainInfoNew);
                }
            }

            foreach (var item in previousDictionaryEntries.Values)
            {
                _dictionaryNameToProcessDomainInfo.Remove(item.Name);
            }
        }

        void AnalyzeActivity()
        {
            int iPrev_bandwidthDownPriority = -1;
            bool bDifferentPriorities = false;

            long lUploadLimit, lDownloadLimit;
            long lTotalBandwidthDown = 0;

            // The return value is ignored; a failed lookup leaves -1, which skips the change
            // report and the percentage check.
            GetUploadDownloadLimits(out lUploadLimit, out lDownloadLimit);

           
            // if bandwidth changed, we need to notify as well.
            TimeSpan timeSinceLastNotification = DateTime.Now - _dateTimeLastReported_BandwidthChanged;
            // A change counts only when both the old and new values are known, e.g. download 5000
            // then 8000 qualifies, but -1 then 8000 only stores 8000.
            if ((_lDownloadLimit != -1 && lDownloadLimit != -1 && _lDownloadLimit != lDownloadLimit) ||
                (_lUploadLimit != -1 && lUploadLimit != -1 && _lUploadLimit != lUploadLimit))
            {
                // A change seen inside the throttle window is never reported later, because the
                // stored limits below are updated either way.
                if (timeSinceLastNotification.TotalSeconds > _iSecondsReportingFrequency && _form != null)
                {
                    _form.LogAndSendMessage(DellTelemetryWrapper.eEventID.SmartByte_SettingsChanged, Form1.StringArrayToDictionary(new string[] { "BandwidthChanged=True", "NewD="+lDownloadLimit.ToString(), "NewU="+lUploadLimit.ToString() }));
                    _dateTimeLastReported_BandwidthChanged = DateTime.Now;
                }
            }
            _lDownloadLimit = lDownloadLimit;
            _lUploadLimit = lUploadLimit;
            // Run before the loop, so the loop reads only the names present in this poll.
            UpdateDictionaryOfKnownProcessDomainInfos(_listProcessDomainInfo);

            foreach (var processDomainInfoNew in _dictionaryNameToProcessDomainInfo.Values)
            {
                if (processDomainInfoNew.BandwidthDown.Rate > 0)
                {
                    int iCurrent_bandwidthDownPriority = processDomainInfoNew.Priority == -1 ? _PriorityDefault : processDomainInfoNew.Priority;

                    // Each active entry is compared with the previous active one, so any two
                    // neighbouring values that differ set the flag.
                    if (iPrev_bandwidthDownPriority != -1 && iPrev_bandwidthDownPriority != iCurrent_bandwidthDownPriority)
                    {
                        bDifferentPriorities = true;
                    }
                    iPrev_bandwidthDownPriority = iCurrent_bandwidthDownPriority;

                    // Each process adds at most the download limit, e.g. with limit 1000, rates of
                    // 1500 and 200 add up to 1200.
                    if (lDownloadLimit > 0 && processDomainInfoNew.BandwidthDown.Rate > lDownloadLimit)
                    {
                        lTotalBandwidthDown += lDownloadLimit;
                    }
                    else
                    {
                        lTotalBandwidthDown += processDomainInfoNew.BandwidthDown.Rate;
                    }
                }
            }

            if (lDownloadLimit > 0)
            {
                // Integer division truncates: a total of 1200 against 1000 gives 120, 910 gives
                // 91, and both report, but 909 gives 90 and does not.
                long lPercentTotal = (lTotalBandwidthDown * 100) / lDownloadLimit;
                timeSinceLastNotification = DateTime.Now - _dateTimeLastReported_Over90BandwidthPercentUsage;
                // With the constant set to true, a report also needs at least two different
                // priorities among the active processes.
                if ((lPercentTotal > _lPercentDownloadToReport) &&
                    (bDifferentPriorities || !_bRequireMultiplePrioritiesToHaveBandwidth) &&
                    _form != null && timeSinceLastNotification.TotalSeconds > _iSecondsReportingFrequency)
                {
                    _form.LogAndSendMessage(DellTelemetryWrapper.eEventID.Over90BandwidthPercentUsage,
                        Form1.StringArrayToDictionary(new string[] {
                        "AdditionalData1=90%"})
                        );
                    _dateTimeLastReported_Over90BandwidthPercentUsage = DateTime.Now;
                }
            }
        }
    }
}
