using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GALNONIX.ResourceLoader
{
    public enum LoadURLStatus
    {
        Ok,
        Error
    }

    /// <summary>
    /// Called when a load ends; state is the object given to BeginLoadURLToBytes, bytes is null
    /// unless status is Ok.
    /// </summary>
    public delegate void LoadURLCallback(object state, LoadURLStatus status, byte[] bytes);

    /// <summary>
    /// Loads file and http(s) URLs in the background and calls back on the UI thread of the
    /// control it was made for.
    /// </summary>
    public class URLLoader
    {
        private Control mUIControl;

        public URLLoader(Control uiControl)
        {
            mUIControl = uiControl;
        }

        /// <summary>
        /// Starts loading url. Without useProxy the request goes direct; credentials may be null.
        /// </summary>
        public void BeginLoadURLToBytes(Uri url, int timeoutMs, bool useProxy, LoadURLCallback callback, object state, ICredentials credentials)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoadURLStatus status = LoadURLStatus.Ok;
                byte[] bytes = null;
                try
                {
                    WebRequest request = WebRequest.Create(url);
                    request.Timeout = timeoutMs;
                    if (!useProxy)
                        request.Proxy = null;
                    request.Credentials = credentials;
                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
                catch (Exception)
                {
                    status = LoadURLStatus.Error;
                    bytes = null;
                }
                mUIControl.BeginInvoke(callback, state, status, bytes);
            });
        }
    }
}
