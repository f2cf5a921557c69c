using System;
using System.Collections.Generic;

using Independentsoft.Sip;


namespace ZentaTor.APE.SipTransactionLayer
{
    /// <summary>
    /// consists recordroute list and some funcs
    /// </summary>
    public class RecordRoute
    {
        string              _RecordRoute;
        List<RecordRouteUri> _RecordRouteUriList = new List<RecordRouteUri>();
        bool                _IsValid;

        /// <summary>
        /// parses the recordroute header into a nice list of recordrouteobjs
        /// </summary>
        void _Parse() 
        {
				
			// This more complicated split on ',' and ';' is needed for correctly handling 
			// some rough receips like this : 
			// recordroute: <sip:10.1.2.3;transport=udp>,...
			// recordroute:<sip:10.1.2.3;lr>,
			string[] by_comma = _RecordRoute.Split(new char[] { ',' });			
			foreach (string txt in by_comma)
			{
				// An entry is a comma-separated route; a comma inside a URI would split it
				// wrongly.
				if (string.IsNullOrEmpty(txt)) continue;

				string[] by_semicolon = txt.Split(new char[] { ';' });
				if (by_semicolon.Length > 0)
				{
					// The URI is the text before the first ';', with the leading '<' removed.
					string uri = by_semicolon[0];
					bool has_lr = false;
					if (!string.IsNullOrEmpty(uri))
					{
						uri = uri.TrimStart();
						if (uri.Length > 0 && uri[0] == '<')
						{
							uri = uri.Substring(1);
						}
						try
						{
							if (!string.IsNullOrEmpty(uri) && uri.Contains(">"))
								uri = uri.Substring(0, uri.Length-1).Trim();
						}
						catch // anyway do not raise exception
						{
							uri = string.Empty;
						}
						if (!string.IsNullOrEmpty(uri))
						{
							foreach (string uritxt in by_semicolon)
							{
								if (string.IsNullOrEmpty(uritxt)) continue;
								string luritxt = uritxt;
								
								if (luritxt.Contains(">"))
									luritxt = luritxt.Substring(0, luritxt.Length-1);

								// "lr" found in any part, including the URI part, marks the route
								// as loose.
								if (luritxt.Trim().ToLower() == "lr" ||
									luritxt.Trim().ToLower().Contains("lr="))
								{
									has_lr = true;
									break;
								}
							}
							// The raw entry text is kept as well so GetRoute can rebuild the
							// header exactly.
							_RecordRouteUriList.Add(
								new RecordRouteUri(has_lr, uri, txt)
								);
						}
					}
				}
				
			}
            
            // A header with no usable entries leaves the route invalid, and the callers then fall
            // back to the remote target.
            _IsValid = _RecordRouteUriList.Count > 0;
        }


		/// <summary>
		/// returns the list of routeuris contained in the header
		/// </summary>
		public RecordRouteUri[]  RecordRouteUriList
        {
            get { return _RecordRouteUriList.ToArray(); }
        }


		/// <summary>
		/// checks if the header was 'valid' aka containing actual uris
		/// </summary>
		public bool  IsValid
        {
            get { return _IsValid; }
        }


		/// <summary>
		/// gets the request uri computed from _RecordRoute list
		/// if the first entry has lr = request uri is the 'remote target url'
		/// else it is the uri of the first entry
		/// </summary>
		public string GetRequestUri(string remoteTargetUri)
        {
			
			if (_IsValid)
			{
				// we sort of 'cheat' here since we add in 'lr' on
				// the first rr-destination when we create one
				// (since we never act as a proxy)
				if (_RecordRouteUriList[0].HasLr)
				{
					return remoteTargetUri;
				}
				else
				{
					return _RecordRouteUriList[0].Uri;
				}
			}
			else
			{
				return remoteTargetUri;
			}
        }


		/// <summary>
		/// gets the route as a string.
		/// if the _routerecordlist has lr, the requesturl is the actual destination, 
		/// and there is no specific target.
		/// if lr is NOT present, the request goes to the first item in the list,
		/// and with the remainder in the "route:, as a string, "TargetUrl" at the end
		/// </summary>
		/// <param name="remoteTargetUri"></param>
		/// <returns></returns>
		public string GetRoute(string remoteTargetUri)
        {
			
			if (_IsValid)
			{
				// we sort of 'cheat' here since we add in 'lr' on
				// the first rr-destination when we create one
				// (since we never act as a proxy)
					
				if (_RecordRouteUriList[0].HasLr)
				{
					return _RecordRoute;
				}
				else
				{
					string ret = string.Empty;

					for (int i = 1; i < _RecordRouteUriList.Count; i++)
					{
						ret += _RecordRouteUriList[i].ExactUri + ",";
					}
					// Strict routing: the first entry is the request uri, the remote target goes
					// last, giving for example "<sip:b>,<sip:target>" for the set "<sip:a>,<sip:b>".
					ret += "<" + remoteTargetUri + ">";
					return ret;
				}
			}
			else
			{
				return string.Empty;
			}
        }


		/// <summary>
		/// obtain recordroute from request
		/// </summary>
		/// <param name="request"></param>
        public RecordRoute(Request request)
        {
			Create(request.Header[StandardHeader.RecordRoute]);
        }


		/// <summary>
		/// obtain recordroute from response
		/// </summary>
		/// <param name="response"></param>
        public RecordRoute(Response response)
        {
            if (string.IsNullOrEmpty(response.Header[StandardHeader.RecordRoute]))
            {
                Create(string.Empty);
            }
            else
            {
				string merged = "";
				// In a response the route set is used in reverse order, so the comma-separated
				// entries are reversed, for example "a,b,c" becomes "c,b,a".
				string[] divided = response.Header[StandardHeader.RecordRoute].Split(new char[] { ',' });
				foreach (string txt in divided)
				{
					if(string.IsNullOrEmpty(merged))
						merged = txt;
					else
						merged = txt + "," + merged;
				}
	            Create(merged);
			}
        }


		/// <summary>
		/// obtain Recordroute directly from string
		/// </summary>
		/// <param name="record_route"></param>
        public RecordRoute(string record_route)
        {
            Create(record_route);
        }



		/// <summary>
		/// our "ctor" utility that does the hard work
		/// </summary>
		/// <param name="record_route"></param>
		protected void Create(string record_route)
		{
			_RecordRoute = record_route;

			// With an empty or null header nothing is parsed and IsValid stays false.
			if (!string.IsNullOrEmpty(record_route))
			{
				_Parse();
			}
		}
	}
}
