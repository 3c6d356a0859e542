/*
 * Holds the settings for one server connection. Its only behaviour builds the net.tcp address of
 * the ClientManager endpoint from Host and ControlPort.
 */
using System;

namespace GALNONIX.TMPropagator
{
   public class ServerDef
   {
      public String Name
      {
         get; set;
      }
      public String Host
      {
         get; set;
      }
      public int ControlPort
      {
         get; set;
      }
      public int DataPort
      {
         get; set;
      }
      public String CertificateIdentity
      {
         get; set;
      }
      public String ExpectedSatmonVersion
      {
         get; set;
      }
      public String TmpropagatorWebsite
      {
         get; set;
      }

      /// <summary>
      /// DataPort plays no part here. An unset Host formats as empty and an unset ControlPort as 0.
      /// </summary>
      public String GetTMPropagatorServiceLocator()
      {
         return String.Format("net.tcp://{0}:{1}/ClientManager", Host, ControlPort);
      }
   }
}
