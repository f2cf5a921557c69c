using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LumiSoft.Net.Mime;
using ZentaTor.APE.Flows.SubscriptionManagement.Server.DialogEventPackage;
using ZentaTor.APE.Exception;

namespace ZentaTor.APE.Flows.SubscriptionManagement.Client.RlsEventPackage
{
	public class RlsEventSubscriber : Subscriber
	{
		private int _LatestListVersion;
		private Dictionary<string, RlmiResource> _ResourceListTable;


		/// <summary>
		/// Rewrites a multipart body whose parts use the short "c:" header so that the parser sees
		/// "Content-Type:". When no boundary can be read, the text is returned unchanged.
		/// </summary>
		private string _adjustMimeHeadersForAdtran( string multipartMimeText )
		{
			string new_mime_text = multipartMimeText;
			StringBuilder new_mime = new StringBuilder( multipartMimeText.Length + 100 );
			string line_separator = "\r\n";

			// get the boundary string from the MIME text
			string boundary_str = null;
			try
			{
				Mime mime = Mime.Parse( Encoding.ASCII.GetBytes( multipartMimeText ) );
				if( mime != null ) { boundary_str = mime.MainEntity.ContentType_Boundary; }
			}
			catch { }

			// did we get the boundary string?
			if( !String.IsNullOrEmpty( boundary_str ) )
			{
				// Part delimiters are the boundary with "--" in front, so a line that starts with
				// this string also matches the closing delimiter.
				boundary_str = "--" + boundary_str;
				// The split keeps empty entries, so blank lines still reach the header and body
				// switch below and the rejoined text keeps its original line structure.
				string[] lines = multipartMimeText.Split( new string[] { line_separator }, StringSplitOptions.None );

				// read the lines of the message body
				bool awaiting_boundary = true;
				bool first_loop = true;
				foreach( string line in lines )
				{
					// The separator goes before every line but the first, so the output has
					// exactly as many separators as the input.
					if( first_loop ) { first_loop = false; }
					else { new_mime.Append( line_separator ); }
					string line_to_append = line;
					if( awaiting_boundary )
					{
						// A boundary string ends the leading section
						if( line.StartsWith( boundary_str ) )
						{ awaiting_boundary = false; }
					}
					else 
					{
						// An empty line ends the part's header section
						if( line == String.Empty ) { awaiting_boundary = true; }

						// modify the content-type header
						else if( line.StartsWith( "c:", StringComparison.OrdinalIgnoreCase ) )
						{
							// Only the two-character prefix is replaced, so whatever follows "c:"
							// is kept exactly, leading space included.
							line_to_append = "Content-Type:" + line.Substring( 2 );
							awaiting_boundary = true;
						}
					}

					// keep the (possibly modified) line
					new_mime.Append( line_to_append );
				}

				new_mime_text= new_mime.ToString();
			}

			return new_mime_text;
		}

		/// <summary>
		/// The list version starts at -1, so the first notify with any version of 0 or more is
		/// accepted.
		/// </summary>
		public RlsEventSubscriber( Ape ape, String rlsUri )
			: base( ape, rlsUri )
		{
			_LatestListVersion = -1;
			_ResourceListTable = new Dictionary<string, RlmiResource>();

			// re-subscribe immediately after being terminated, and do not wait for the subscription period to elapse
			ReSubscriptionInterval = TimeSpan.Zero;
			SubscribeImmediatelyIfTerminated = true;
		}

		/// <summary>
		/// Every state change, not only a loss of the subscription, empties the table and resets
		/// the version. The next notify at any version is then accepted.
		/// </summary>
		protected override void OnStateChanged( SubscriberState oldState, SubscriberState newState )
		{
			base.OnStateChanged( oldState, newState );

			// no longer subscribed, so clear out the pertient data
			lock( _ResourceListTable )
			{
				_ResourceListTable.Clear();
				_LatestListVersion = -1;
			}
		}

		protected override void OnNotify( Independentsoft.Sip.Request notify )
		{
			// The SIP Content-Type header is added in front of the body so the MIME parser can
			// read the multipart boundary from it.
			string total_notify_body = "Content-Type: " + notify.ContentType + "\r\n\r\n" + notify.Body;
			total_notify_body = _adjustMimeHeadersForAdtran( total_notify_body );
			Mime notify_mime = null;
			try { notify_mime = Mime.Parse( Encoding.ASCII.GetBytes( total_notify_body ) ); }
			catch( System.Exception mpe ) 
			{ 
				LogUtils.ApplicationLog<ApeLogCategories>.WriteEntry(
					"Error parsing RLS MIME, " + mpe.Message + ":\n" + total_notify_body,
					LogUtils.LogDetailLevel.Debug, ApeLogCategories.CategoryApe, 0, System.Diagnostics.EventLogEntryType.Information );
			}

			// did we parse the Mime without problem?
			if( notify_mime != null )
			{
				MimeEntity[] MimeEntities = notify_mime.MimeEntities;
				Rlmi resource_list_body = ProcessBroadworksRestrictedNotify( MimeEntities );

				// did the entire resource list find its way into this notify message?
				if( resource_list_body != null )
				{
					// Make sure this notify's version is greater than what we have
					lock( _ResourceListTable )
					{
						// A notify whose version is equal to or lower than the stored one is
						// dropped whole, even when it is full-state.
						if( resource_list_body.Version > _LatestListVersion )
						{
							if( resource_list_body.FullState )
							{
								// Nuke the previous contents of the collection and replace it with the contents of this notify
								_ResourceListTable.Clear();
								foreach( RlmiResource resource in resource_list_body )
								{ _ResourceListTable[resource.Uri] = resource; }
							}
							else
							{
								// did we miss a partial notify?
								if( resource_list_body.Version > _LatestListVersion + 1 && _LatestListVersion >= 0 )
								{
									// serious problem with RLS - force it to send a complete resource list by re-subscribing
									ForceResubscribe();
								}

								foreach( RlmiResource updated_resource in resource_list_body )
								{
									// do we already know about this resource?
									if( _ResourceListTable.ContainsKey( updated_resource.Uri ) )
									{
										// A resource with no instances counts as all terminated,
										// so a known resource listed with no instances is removed.
										bool all_dialogs_terminated = true;
										foreach( RmliResourceInstance resource_instance in updated_resource.Instance )
										{
											if( resource_instance.State != RmliResourceInstanceState.Terminated )
											{ all_dialogs_terminated = false; break; }
										}
										if( all_dialogs_terminated ) { _ResourceListTable.Remove( updated_resource.Uri ); }
										else { _ResourceListTable[updated_resource.Uri] = updated_resource; }
									}

									// must be a new resource -> stash it
									else
									{ _ResourceListTable[updated_resource.Uri] = updated_resource; }
								}
							}

							// we are now up to look with this version
							_LatestListVersion = resource_list_body.Version;

						} // end if received updated list

					} // end lock
				} // end if found a resource list

			} // end if MIME parsed successfully
		} //End OnNotify

		// Returns the first <list> tag found as a Rlmi (Resource List Meta-Information)
		protected Rlmi ProcessBroadworksRestrictedNotify( MimeEntity[] MimeEntities )
		{
			// Returns null when no "application/rlmi+xml" part holds a usable <list>. Dialog parts
			// are ignored in that case.
			Rlmi resource_list = null;

			// look for the resource list document
			foreach( MimeEntity single_payload_entity in MimeEntities )
			{
				if( single_payload_entity.ContentTypeString != null &&
					single_payload_entity.ContentTypeString.Split( ';' )[0].Trim().Equals( "application/rlmi+xml", StringComparison.OrdinalIgnoreCase ) )
				{
					try
					{
						// there should only be one <list> tag in one payload body
						XmlElement list_tag = GetXmlElementFromMimeEntity( "list", single_payload_entity );

						if( list_tag != null ) 
						{
							resource_list = new Rlmi( list_tag );
							break; // stop looking in payload MIME entities for list tags
						}
					}
					catch { } // error -> do nothing to "resource_list" variable
				}
			}

			// does this notify message have a resource list list with subscription data?
			if( resource_list != null )
			{
				// find all the dialog documents in the notify, and assign them to their proper owners
				foreach( MimeEntity single_payload_entity in MimeEntities )
				{
					// Dialog parts without a Content-ID can't be matched to an instance, so they
					// are skipped.
					if( single_payload_entity.ContentTypeString != null &&
						single_payload_entity.ContentTypeString.Split( ';' )[0].Trim().Equals( "application/dialog-info+xml", StringComparison.OrdinalIgnoreCase ) &&
						!String.IsNullOrEmpty( single_payload_entity.ContentID ) )
					{
						try
						{
							// gather the XML <dialog-info> tag and its children
							XmlElement dialog_info_tag = GetXmlElementFromMimeEntity( "dialog-info", single_payload_entity );

							if( dialog_info_tag != null )
							{
								// crack the dialog notify body open so we can send it up with
								// the resource's info
								DialogInfoNotifyBody dialog_info_body =
									new DialogInfoNotifyBody( dialog_info_tag );

								// odds are this won't fail, but if it does, it's a VERY bad parse error
								if( dialog_info_body != null )
								{
									// strip the angle brackets from the Content-ID
									string dialog_info_content_id = single_payload_entity.ContentID.Trim();
									// For example, "<abc@host>" becomes "abc@host" so it can match
									// an instance's Cid. A Content-ID with only one bracket is
									// kept as it is.
									if( dialog_info_content_id.Length > 0 && dialog_info_content_id[0] == '<' && dialog_info_content_id[dialog_info_content_id.Length-1] =='>' )
									{ dialog_info_content_id = dialog_info_content_id.Substring( 1, dialog_info_content_id.Length - 2 ); }

									// find this dialog's owner by finding a dialog in the resource list with the matching CallID
									bool found_owner = false;
									foreach( RlmiResource resource_entry in resource_list )
									{
										foreach( RmliResourceInstance instance in resource_entry.Instance )
										{
											if( instance.Cid == dialog_info_content_id )
											{
												// stash the dialog in the owner's package
												resource_entry.DialogInfo = dialog_info_body;
												found_owner = true;
												break;
											}
										}
										// Only the first instance with a matching Cid gets the
										// dialog. Later resources are not searched.
										if (found_owner) { break; }
									}
								}

								// else: ignore the dialog (somebody else subscribed to the dialog)
							}
						}
						catch { } // error -> do nothing
					}
				}
			}

			// might have found one, might not have found one
			return resource_list;
		}//End ProcessBroadworksRestrictedNotify

		/// <summary>
		/// Any load or lookup failure is logged and null is returned. Callers never see the
		/// exception.
		/// </summary>
		protected XmlElement GetXmlElementFromMimeEntity( string elementName, MimeEntity mimeEntity )
		{
			XmlElement retVal = null;
			try
			{
				XmlDocument root = new XmlDocument();
				try
				{
					root.LoadXml( Encoding.ASCII.GetString( mimeEntity.Data ) );
					// Only the document element is checked. The indexer finds a direct child of
					// the document, so a nested element of that name is not found.
					retVal = root[elementName];
					if( retVal == null )
					{ throw new ApeException( mimeEntity.ContentTypeString + " does not contain " + elementName + " tag." ); }
				}
				catch( System.Exception ex )
				{
					ApeException ape_exp = new ApeException( "W468 - " + Encoding.ASCII.GetString( mimeEntity.Data ), ex );
					throw ape_exp;
				}
			}
			catch( ApeException mex )
			{
				// this exception/error has no effect other than reporting the problem
				LogUtils.ApplicationLog<ApeLogCategories>.WriteEntry(
					 "W467 - " + mex.ToString(), LogUtils.LogDetailLevel.Debug, ApeLogCategories.CategoryApe, 0, System.Diagnostics.EventLogEntryType.Error  );
			}

			// might be null
			return retVal;
		}//End GetXmlElementFromMimeEntity


		protected override Independentsoft.Sip.Methods.Subscribe[] GenerateSubscribeRequests()
		{
			Independentsoft.Sip.Methods.Subscribe[] subscribe_requests = base.GenerateSubscribeRequests();

			foreach( Independentsoft.Sip.Methods.Subscribe subscribe in subscribe_requests )
			{
				// These headers ask the server for an event list of dialog state, delivered as
				// multipart related parts.
				subscribe.Accept = "application/dialog-info+xml,application/rlmi+xml,multipart/related";
				subscribe.Supported = "eventlist";
				subscribe.Event = "dialog";
			}

			return subscribe_requests;
		}


		/// <summary>
		/// This is a shallow snapshot taken under the lock. The dictionary is new, but the
		/// RlmiResource objects are shared.
		/// </summary>
		public Dictionary<string, RlmiResource> ResourceTable()
		{
			Dictionary<string, RlmiResource> copy = new Dictionary<string, RlmiResource>();
			lock( _ResourceListTable ) {
				foreach( string key in _ResourceListTable.Keys )
				{ copy.Add( key, _ResourceListTable[key] ); }
			}
			return copy;
		}

		// double-dispatch to client visitor
		public override void AcceptVisitor( ISubscriberVisitor subscriber_visitor )
		{ subscriber_visitor.Visit( this ); }

		// Implements the object.ToString() to show the current resource list
		public override string ToString()
		{
			string str = string.Empty;

			switch( State )
			{
				case SubscriberState.Unsubscribed:
					str = "Unsubscribed. " + LastError;
					break;

				case SubscriberState.Subscribed:
					str = "Subscribed.";
					// The table is read here without the lock.
					foreach( RlmiResource single in _ResourceListTable.Values )
					{ str += "\n  Resource " + single.Uri + ": " + (single.DialogInfo == null ? 0 : single.DialogInfo.Dialogs.Count) + " dialogs."; }
					break;

				case SubscriberState.TrySubscribing:
					str = "Attempting to subscribe. Last error: " + LastError;
					break;
			}

			return str;
		}//End ToString
	}
}
