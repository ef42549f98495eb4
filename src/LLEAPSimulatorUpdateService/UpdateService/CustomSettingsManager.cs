/*
 * Reads and writes a simulator's custom appearance settings (gender, age and skin tone) by talking
 * directly to the baseboard over the shared BaseboardClient singleton. Each method first stops the
 * server app, then drops any existing baseboard connection and opens a fresh one before exchanging
 * packets. Get sends a version-2 manikin-functions request and decodes the reply into a string
 * map. Set encodes the same three keys and writes them back. Both disconnect when they finish and
 * never let an exception escape: failure gives null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using UnifiedTools_CS;
using UpdateService;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    internal static class CustomSettingsManager
    {
        /// <summary>
        /// Returns a map with the keys "age", "skinTone" and "isMale". The map is empty when the
        /// reply payload is shorter than 6 bytes. Returns null when connecting, sending or waiting
        /// for a reply fails.
        /// </summary>
        public static Lleap.Simulator.Update.Library.SimulatorCustomSettingsDto GetSimulatorCustomSettings(IPAddress ipAddress,
            int mainPort)
        {
            try
            {
                // The server app is killed before connecting, and the 250 ms pause gives it time
                // to release the baseboard.
                SystemMonitor.ForceKillServerApp();
                Thread.Sleep(250);
                var client = BaseboardClient.Instance;
                // Disconnecting first makes the following connect start a new session even if one
                // was already open.
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(ipAddress, mainPort);
                }
                if (!client.isConnected) throw new Exception("No connection to baseboard");

                // The request carries a single zero byte as payload, with packet counter 3.
                byte[] dataToSend = new byte[] { 0 };
                var dataPacket = new DataPacket(pckCtr: 3, messageType: 0, ClassID: (byte)T_SIGNAL.C_MANIKIN_FUNCTIONS, messageID: (byte)T_MANIKIN_FUNCTIONS.M_GET_MANIKIN_FUNCTIONS_VER_2, dataToSend: dataToSend);
                client.WriteToStream(dataPacket);
                
                Thread.Sleep(250);

                dataPacket = null;
                // Makes up to six read attempts (i = 0..5), each passing a 2500 timeout. The loop
                // stops at the first packet whose class and message IDs match the version-2 reply.
                // Other packets are dropped.
                for (int i = 0; i <= 5; ++i)
                {
                    try
                    {
                        var packets = new List<DataPacket>();
                        BaseboardClient.Instance.ReadMultipleFromStream(2500, ref packets);
                        foreach (var dp in packets)
                        {
                            if (dp.getClassId == (byte)T_SIGNAL.C_MANIKIN_FUNCTIONS && dp.getMsgId == (byte)T_MANIKIN_FUNCTIONS.M_MANIKIN_FUNCTIONS_VER_2)
                            {
                                dataPacket = dp;
                                break;
                            }
                        }
                        if (dataPacket != null)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                }

                if (dataPacket == null)
                {
                    throw new Exception("No response from baseboard");
                }

                if (dataPacket == null) return null;
                
                var data = dataPacket.getData;
                var map = new Dictionary<string, string>();
                if (data.Length >= 6)
                {

                    // Each field is a little-endian 16-bit value. The shift binds tighter than the
                    // OR, so bytes 0x2D,0x00 give 45. The UNKNOWN sentinel keeps these defaults:
                    // male, age 40, skin tone 1.
                    bool isMale = true;

                    var d = data[0] | data[1] << 8;
                    if (d != (int)eManFunc.MAN_FUNC_VER2_UNKNOWN)
                    {
                        isMale = d == 1;
                    }
                    int ageYear = 40;
                    d = data[2] | data[3] << 8;
                    if (d != (int)eManFunc.MAN_FUNC_VER2_UNKNOWN)
                    {
                        ageYear = d;
                    }
                    int skinTone=1;
                    d = data[4] | data[5] << 8;
                    if (d != (int)eManFunc.MAN_FUNC_VER2_UNKNOWN)
                    {
                        skinTone = d;        
                    }
                    map["age"] = ageYear.ToString();
                    map["skinTone"] = skinTone.ToString();
                    // Gender is encoded as 1 for male and 2 otherwise. For example, reply bytes
                    // 0x02,0x00 give isMale = false and store "2". This matches the raw gender
                    // code that Set writes back from the same key.
                    map["isMale"] = (isMale? 1 : 2).ToString();
                }
                
                client.Disconnect();
                return new Lleap.Simulator.Update.Library.SimulatorCustomSettingsDto
                {
                    Map = map
                };
            }
            catch (Exception e)
            {
                Lleap.Simulator.Update.Common.Log.Error(e, "Error getting simulator custom settings");
                var client = BaseboardClient.Instance;
                if (client != null && client.isConnected)
                {
                    client.Disconnect();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true once the packet has been written and the pause has elapsed. No
        /// acknowledgement is read from the baseboard.
        /// </summary>
        public static bool SetSimulatorCustomSettings(Dictionary<string, string> map, IPAddress ipAddress, int mainPort)
        {
            try
            {
                // Uses the gentle stop rather than the forced kill used by Get, then waits 250 ms
                // as Get does.
                SystemMonitor.KillServerAppGently();
                Thread.Sleep(250);
                var client = BaseboardClient.Instance;
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(ipAddress, mainPort);
                }
                if (!client.isConnected) throw new Exception("No connection to baseboard");

                var cManFuncsVer2 = new UpdateServiceCommonLibrary.cManFuncsVer2();
                // Every field starts as the NO_CHANGE sentinel, so a key missing from the map
                // leaves that setting untouched on the simulator.
                cManFuncsVer2.gender = (short)eManFunc.MAN_FUNC_VER2_NO_CHANGE;
                cManFuncsVer2.ageYear = (short)eManFunc.MAN_FUNC_VER2_NO_CHANGE;
                cManFuncsVer2.skinTone = (short)eManFunc.MAN_FUNC_VER2_NO_CHANGE; 
                if (map.ContainsKey("age"))
                {
                    // short.Parse throws on a non-numeric or out-of-range value. That exception is
                    // caught below and makes the method return false without sending anything.
                    cManFuncsVer2.ageYear = short.Parse(map["age"]);
                }

                if (map.ContainsKey("isMale"))
                {
                    cManFuncsVer2.gender = short.Parse(map["isMale"]);
                }

                if (map.ContainsKey("skinTone"))
                {
                    cManFuncsVer2.skinTone = short.Parse(map["skinTone"]);
                }

                var serializedData = cManFuncsVer2.Serialize();

                var dataPacket = new DataPacket(pckCtr: 1, messageType: 0, ClassID: (byte)T_SIGNAL.C_MANIKIN_FUNCTIONS, messageID: (byte)T_MANIKIN_FUNCTIONS.M_SET_MANIKIN_FUNCTIONS_VER_2,
                    dataToSend: serializedData);
                client.WriteToStream(dataPacket);


                
                // The 3 second wait gives the baseboard time to take the packet before the
                // connection is closed.
                Thread.Sleep(3000);
                client.Disconnect();
                Lleap.Simulator.Update.Common.Log.Info("Successfully updated simulator settings");
                return true;
            }
            catch (Exception e)
            {
                Lleap.Simulator.Update.Common.Log.Error(e, "Error setting simulator custom settings");
                var client = BaseboardClient.Instance;
                if (client != null && client.isConnected)
                {
                    client.Disconnect();
                }
            }
            return false;
        }
        
     }
}
