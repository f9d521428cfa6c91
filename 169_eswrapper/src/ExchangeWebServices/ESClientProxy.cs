using System;
using System.Diagnostics;
using System.Net.Security;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using eswrapper.ExchangeWebServices;
namespace eswrapper.ExchangeWebServices {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class DisconnectPhoneCallCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal DisconnectPhoneCallCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public DisconnectPhoneCallResponseMessageType Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((DisconnectPhoneCallResponseMessageType)(this.results[0]));
            }
        }
    }

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetSharingMetadataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetSharingMetadataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetSharingMetadataResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetSharingMetadataResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class RefreshSharingFolderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal RefreshSharingFolderCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public RefreshSharingFolderResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((RefreshSharingFolderResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetSharingFolderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetSharingFolderCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetSharingFolderResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetSharingFolderResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetRoomListsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetRoomListsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetRoomListsResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetRoomListsResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetRoomsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetRoomsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetRoomsResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetRoomsResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class FindMessageTrackingReportCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal FindMessageTrackingReportCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public FindMessageTrackingReportResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((FindMessageTrackingReportResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetMessageTrackingReportCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetMessageTrackingReportCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetMessageTrackingReportResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetMessageTrackingReportResponseMessageType)(this.results[0]));
			}
		}
	}
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class FindConversationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal FindConversationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public FindConversationResponseMessageType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((FindConversationResponseMessageType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class ApplyConversationActionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal ApplyConversationActionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public ApplyConversationActionResponseType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((ApplyConversationActionResponseType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class GetInboxRulesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal GetInboxRulesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public GetInboxRulesResponseType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((GetInboxRulesResponseType)(this.results[0]));
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public partial class UpdateInboxRulesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		internal UpdateInboxRulesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		/// <remarks/>
		public UpdateInboxRulesResponseType Result {
			get {
				this.RaiseExceptionIfNecessary();
				return ((UpdateInboxRulesResponseType)(this.results[0]));
			}
		}
	}
}
