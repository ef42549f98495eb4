using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    internal static class CustomSettingsManager
    {
        public static Lleap.Simulator.Update.Library.SimulatorCustomSettingsDto GetSimulatorCustomSettings(IPAddress m_IPAdress,
            int m_MainPort)
        {
            try
            {
                SystemMonitor.ForceKillServerApp();
                Thread.Sleep(250);
                var client = BaseboardClient.Instance;
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(m_IPAdress, m_MainPort);
                }
                if (!client.isConnected) throw new Exception("No connection to baseboard");

                byte[] dataToSend = new byte[] { 0 };
                var dataPacket = new DataPacket(pckCtr: 3, messageType: 0, ClassID: 0x18, messageID: 0x2A, dataToSend: dataToSend);
                client.WriteToStream(dataPacket);
                
                Thread.Sleep(250);

                dataPacket = null;
                for (int i = 0; i <= 5; ++i)
                {
                    try
                    {
                        var packets = new List<DataPacket>();
                        BaseboardClient.Instance.ReadMultipleFromStream(2500, ref packets);
                        foreach (var dp in packets)
                        {
                            if (dp.getClassId == 0x18 && dp.getMsgId == 0x2B)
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

                    bool isMale = true;

                    var d = (short)data[0] | (short)data[1] << 8;
                    if (d != (short)0x7FFF)
                    {
                        isMale = d == 1;
                    }
                    int ageYear = 40;
                    d = (short)data[2] | (short)data[3] << 8;
                    if (d != (short)0x7FFF)
                    {
                        ageYear = d;
                    }
                    int skinTone=1;
                    d = (short)data[4] | (short)data[5] << 8;
                    if (d != (short)0x7FFF)
                    {
                        skinTone = d;        
                    }
                    map["age"] = ageYear.ToString();
                    map["skinTone"] = skinTone.ToString();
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

        public static bool SetSimulatorCustomSettings(Dictionary<string, string> map, IPAddress m_IPAdress, int m_MainPort)
        {
            try
            {
                SystemMonitor.KillServerAppGently();
                Thread.Sleep(250);
                var client = BaseboardClient.Instance;
                client.Disconnect();
                if (!client.isConnected)
                {
                    client.ConnectBaseBoard(m_IPAdress, m_MainPort);
                }
                if (!client.isConnected) throw new Exception("No connection to baseboard");

                var cManFuncsVer2 = new UpdateServiceCommonLibrary.cManFuncsVer2();
                cManFuncsVer2.gender = 0x7FFF;
                cManFuncsVer2.ageYear = 0x7FFF;
                cManFuncsVer2.skinTone = 0x7FFF; 
                if (map.ContainsKey("age"))
                {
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

                var dataPacket = new DataPacket(pckCtr: 1, messageType: 0, ClassID: 0x18, messageID: 0x2C,
                    dataToSend: serializedData);
                client.WriteToStream(dataPacket);


                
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
