/*
 * Answers UDP discovery probes with this machine's host name and, once stopped, tells every
 * address that sent a probe that the host is going away. RespondToAliveRequests blocks in a
 * receive loop, so it runs on its own thread while another thread calls DisposeAliveListener. That
 * call sets the stop flag and closes the shared socket, so the pending Receive throws and the loop
 * ends. Both ports come from app settings. However the method exits, subscribers then get a
 * PropertyChanged event named AliveServerStopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Configuration;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using Lleap.Simulator.Update.Common;
using System.Threading;

namespace LLEAPSimulatorUpdateService
{
    public class UdpAliveServer : INotifyPropertyChanged
    {
        /// <summary>
        /// This is volatile so the loop sees the flag written by DisposeAliveListener on another
        /// thread instead of a cached value.
        /// </summary>
        private volatile bool _ShouldStop;

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        UdpClient udpClient;
        public void RespondToAliveRequests()
        {
            try
            {
                // A missing or non-numeric setting throws here and lands in the outer catch, so
                // the loop never runs.
                udpClient = new UdpClient(Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastReceivePort")));

                string hostName = System.Net.Dns.GetHostEntry("localhost").HostName;
                byte[] response = Encoding.ASCII.GetBytes(hostName);

                List<IPAddress> discoveredList = new List<IPAddress>();

                while (!_ShouldStop)
                {
                    try
                    {
                        IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
                        // Receive overwrites ip with the sender's address and port.
                        byte[] bytes = udpClient.Receive(ref ip);
                        if (Encoding.ASCII.GetString(bytes).Equals("ANY_SAPS_UPDATESERVICE?"))
                        {
                            // The reply goes to the sender's address, but on the configured
                            // response port rather than the port the probe came from.
                            ip.Port = Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastResponsePort"));
                            udpClient.Send(response, response.Length, ip);

                            // The linear scan keeps one entry per address, so a sender that probes
                            // repeatedly is answered each time but recorded once.
                            bool newClient = true;
                            foreach (IPAddress addr in discoveredList)
                            {
                                if (addr.Equals(ip.Address))
                                {
                                    newClient = false;
                                    break;
                                }
                            }

                            if (newClient)
                            {
                                discoveredList.Add(ip.Address);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // After a stop, the exception thrown by the closed socket is expected and
                        // is not printed.
                        if (!_ShouldStop)
                        {
                            Console.WriteLine(e.Message);
                        }

                    }

                    Thread.Sleep(50);
                }

                // DisposeAliveListener closed the listening client to end the loop: send through a new one
                UdpClient removeClient = new UdpClient();
                foreach (IPAddress address in discoveredList)
                {
                    string hn = System.Net.Dns.GetHostEntry("localhost").HostName;
                    byte[] message = Encoding.ASCII.GetBytes(hn + ":REMOVE");
                    IPEndPoint ip = new IPEndPoint(address, Convert.ToInt32(ConfigurationManager.AppSettings.Get("BroadCastResponsePort")));
                    removeClient.Send(message, message.Length, ip);
                }

                removeClient.Close();
            }
            catch (Exception e)
            {
                Log.Info(e.ToString());
            }
            finally
            {
                // After a normal stop, udpClient is already null, so this only sets the flag
                // again.
                DisposeAliveListener();
                NotifyPropertyChanged("AliveServerStopped");
            }
        }

        public void DisposeAliveListener()
        {
            _ShouldStop = true;
            if (udpClient != null)
            {
                udpClient.Close();
                udpClient.Dispose();
                udpClient = null;
            }

        }
    }
}
