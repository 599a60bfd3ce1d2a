using WELDETEC.Soft32Updater.Shared.ApplicationData;
using System;
using System.Net;
using System.Threading;

namespace WELDETEC.Soft32Updater.WebFramework {
    /// <summary>
    /// Supports basic HTTP/HTTPS operations like download/upload.
    /// A wrapper around <see cref="System.Net.WebClient"/>.
    /// </summary>
    public class WebClientHelper : IDisposable {
        private readonly WebClient webClient;
        
        /// <summary>
        /// The shared client goes through the system proxy, and warm-up starts from a pool thread as
        /// an asynchronous request, so the constructor returns before that request finishes and the
        /// client reports itself busy while it runs.
        /// </summary>
        public WebClientHelper(bool warmWebClient) {
            this.webClient = new WebClient { Proxy = WebRequest.GetSystemWebProxy() };
            if (warmWebClient) {
                ThreadPool.QueueUserWorkItem(WarmUpModuleCallback);
            }
        }

        /// <summary>
        /// Saves a file from a hosting server.
        /// </summary>
        /// <param name="downloadURL"></param>
        /// <param name="downloadPath"></param>
        public bool DownloadFile(string downloadURL, string downloadPath) {
            bool result;
            // If the shared client is busy, for example with the warm-up request, the work goes to
            // a fresh helper without warm-up. Its client is idle, so the call recurses only once.
            if (!this.webClient.IsBusy) {
                WebClient wClient = new WebClient();
                try {
                    wClient.DownloadFile(downloadURL, downloadPath);
                    result = true;
                } catch {
                    // Any failure is reported as false and the exception is dropped.
                    result = false;
                } finally {
                    wClient.Dispose();
                }
            } else {
                WebClientHelper freshHelper = new WebClientHelper(false);
                result = freshHelper.DownloadFile(downloadURL, downloadPath);
            }
            return result;
        }

        /// <summary>
        /// Uploads a file to a server.
        /// </summary>
        /// <param name="uploadURL">The URL where the physical target resides (a ULR pointing to a file).</param>
        /// <param name="filePath">The full file path of the file which belongs to the local machine.</param>
        public bool UploadFile(string uploadURL, string filePath) {
            byte[] response = null;

            bool result = false;
            if(!this.webClient.IsBusy) {
                try {
                    response = this.webClient.UploadFile(uploadURL, filePath);
                    // Success here also needs a non-null response body.
                    result = response != null;
                } catch {
                    result = false;
                }
            } else {
                WebClientHelper freshHelper = new WebClientHelper(false);
                result = freshHelper.UploadFile(uploadURL, filePath);
            }

            return result;
        }

        /// <summary>
        /// Uploads a stream of bytes to a server.
        /// </summary>
        /// <param name="uploadURL"></param>
        /// <param name="data"></param>
        public bool UploadBytes(string uploadURL, byte[] data) {
            bool result;
            if(!this.webClient.IsBusy) {
                try {
                    // The response body is discarded, so success only means no exception was
                    // thrown.
                    this.webClient.UploadData(uploadURL, data);
                    result = true;
                } catch {
                    result = false;
                }
            } else {
                WebClientHelper freshHelper = new WebClientHelper(false);
                result = freshHelper.UploadBytes(uploadURL, data);
            }
            return result;
        }
        #region Private Helpers

        private void WarmUpModuleCallback(object state) {
            //warm up the WebClient module
            if(!this.webClient.IsBusy) {
                try {
                    // Failures are ignored because this request only serves to warm up the client.
                    // It is asynchronous so that IsBusy is true while it runs, and the other calls
                    // then go to a fresh helper instead of clashing with it.
                    this.webClient.DownloadDataAsync(new Uri(ApplicationData.WebAddresses.Soft32Home));
                } catch {
                    //ignore errors
                }
            }
        }
        #endregion

        #region IDisposable Interface
        public void Dispose() {
            if (this.webClient != null) {
                this.webClient.Dispose();
            }
        }
        #endregion
    }
}
