// Plain stand-in for the authentication web stack's request, ni.auth.client.NIAuthHttpWebRequest.
// The sign-in service is not rebuilt: this request does its work through a plain HttpWebRequest
// for the same Uri and forwards only what FilesystemClient calls.
using System;
using System.IO;
using System.Net;

namespace ni.auth.client
{
    /// <summary>
    /// A WebRequest that a caller's factory hands to FilesystemClient.
    /// </summary>
    public class NIAuthHttpWebRequest : WebRequest
    {
        private readonly HttpWebRequest _request;

        /// <summary>
        /// Makes a request for the Uri.
        /// </summary>
        public NIAuthHttpWebRequest(Uri uri)
        {
            _request = (HttpWebRequest)WebRequest.Create(uri);
        }

        /// <summary>
        /// The headers sent with the request.
        /// </summary>
        public override WebHeaderCollection Headers
        {
            get { return _request.Headers; }
            set { _request.Headers = value; }
        }

        /// <summary>
        /// The request's HTTP method.
        /// </summary>
        public override string Method
        {
            get { return _request.Method; }
            set { _request.Method = value; }
        }

        /// <summary>
        /// The content type of the request body.
        /// </summary>
        public override string ContentType
        {
            get { return _request.ContentType; }
            set { _request.ContentType = value; }
        }

        /// <summary>
        /// Starts getting the stream for the request body.
        /// </summary>
        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, Object state)
        {
            return _request.BeginGetRequestStream(callback, state);
        }

        /// <summary>
        /// Ends getting the stream for the request body.
        /// </summary>
        public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return _request.EndGetRequestStream(asyncResult);
        }

        /// <summary>
        /// Starts getting the response.
        /// </summary>
        public override IAsyncResult BeginGetResponse(AsyncCallback callback, Object state)
        {
            return _request.BeginGetResponse(callback, state);
        }

        /// <summary>
        /// Ends getting the response.
        /// </summary>
        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            return _request.EndGetResponse(asyncResult);
        }

        /// <summary>
        /// Cancels the request.
        /// </summary>
        public override void Abort()
        {
            _request.Abort();
        }
    }
}
