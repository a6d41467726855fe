/*
 * WebClient whose requests time out after 120 seconds instead of the default, bounding each
 * update-check attempt.
 */
using System;
using System.Net;

namespace miritra
{
    public class MyWebClient : WebClient
    {
        public MyWebClient() : base()
        {
        }
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 120 * 1000;
            return w;
        }
    }
}
