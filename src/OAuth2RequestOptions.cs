using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalviTec.Belvatec.OAuth2 {
    /// <summary>
    /// OpenID Connect extras for the authorization request. ToQueryParameters emits only the values
    /// that are set.
    /// </summary>
    public class OAuth2RequestOptions {
        /// Setting the display parameter in open id connect specific options.
        ///</summary>
        public DisplayParam Display { get; set; }
        
        public enum DisplayParam {
            /// <summary>
            /// Numbering starts at 1 so that default(DisplayParam), 0, means unset and display is
            /// left out.
            /// </summary>
            Page = 1, Popup, Touch, Wap
        }
        
        /// Setting the prompt parameter in open id connect specific options.
        ///</summary>
        public PromptParam[] Prompt { get; set; } = new PromptParam[] {};

        public enum PromptParam {
            /// <summary>
            /// Starts at 1 like DisplayParam; a cast 0 maps to null in Value().
            /// </summary>
            None = 1, Login, Consent, SelectAccount
        }

        /// Setting the max_age parameter in open id connect specific options.
        ///</summary>
        public int MaxAge { get; set; } = -1;

        /// Setting the ui_locales parameter in open id connect specific options.
        ///</summary>
        public string UiLocales { get; set; }

        /// Setting the id_token_hint parameter in open id connect specific options.
        ///</summary>
        public string IDTokenHint { get; set; }

        /// Setting the login_hint parameter in open id connect specific options.
        ///</summary>
        public string LoginHint { get; set; }

        /// Setting the acr_values parameter in open id connect specific options.
        ///</summary>
        public string[] AcrValues { get; set; } = new string[] {};

        /// <summary>
        /// Appended after the named options and sent as given.
        /// </summary>
        public Dictionary<string, string> Others { get; } = new Dictionary<string, string>();
        
        internal Dictionary<string, string> ToQueryParameters() {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            if (Display != default(DisplayParam)) {
                parameters.Add("display", Display.Value());
            }

            if (null != Prompt && 0 < Prompt.Length) {
                // Values are space-joined, e.g. Login and Consent give "login consent".
                parameters.Add("prompt", string.Join(" ", Prompt.Select(prompt => prompt.Value()).ToArray()));
            }

            // max_age is sent for 0 and above; the default -1 leaves it out.
            if (0 <= MaxAge) {
                parameters.Add("max_age", MaxAge.ToString());
            }

            if (!string.IsNullOrEmpty(UiLocales)) {
                parameters.Add("ui_locales", UiLocales);
            }
            
            if (!string.IsNullOrEmpty(IDTokenHint)) {
                parameters.Add("id_token_hint", IDTokenHint);
            }

            if (!string.IsNullOrEmpty(LoginHint)) {
                parameters.Add("login_hint", LoginHint);
            }

            if (null != AcrValues && 0 < AcrValues.Length) {
                parameters.Add("acr_values", string.Join(" ", AcrValues));
            }

            // If Others repeats a key produced above, such as display, ToDictionary throws
            // ArgumentException.
            return parameters.Concat(Others).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <returns>Convert all paramters in open id connect specific paramters to string.</returns>
        public override string ToString() {
            StringBuilder bud = new StringBuilder();
            // When Display is unset, Value() returns null and Append(null) adds nothing, so the
            // text reads "Display=,".
            bud.Append("Display").Append("=").Append(Display.Value()).Append(",");
            // The ?. and ?? keep a null Prompt printing as "[]" instead of throwing.
            bud.Append("Prompt").Append("=[").Append(string.Join(",", Prompt?.Select(prompt => prompt.Value()).ToArray() ?? new string[] {})).Append("],");
            bud.Append("MaxAge").Append("=").Append(MaxAge).Append(",");
            bud.Append("UiLocales").Append("=").Append(UiLocales).Append(",");
            bud.Append("IDTokenHint").Append("=").Append(IDTokenHint).Append(",");
            bud.Append("LoginHint").Append("=").Append(LoginHint).Append(",");
            bud.Append("AcrValues").Append("=[").Append(string.Join(",", AcrValues ?? new string[] {})).Append("],");
            bud.Append("Others").Append("={").Append(string.Join(",", Others.Select(pair => string.Format("{0}={1}", pair.Key, pair.Value)).ToArray())).Append("}");

            return bud.ToString();
        }
    }

    /// <exclude />
    public static class DisplayParamHelper {
        /// <param name="self">DisplayParam object method invoker.</param>
        /// <returns>
        /// Return mapped string to accepted parameter by server, from DisplayParam object.
        /// </returns>
        public static string Value(this OAuth2RequestOptions.DisplayParam self) {
            // Unlisted values, including the unset 0, return null.
            switch (self) {
            case OAuth2RequestOptions.DisplayParam.Page:
                return "page";
            case OAuth2RequestOptions.DisplayParam.Popup:
                return "popup";
            case OAuth2RequestOptions.DisplayParam.Touch:
                return "touch";
            case OAuth2RequestOptions.DisplayParam.Wap:
                return "wap";
            default:
                return null;
            }
        }
    }

    /// <exclude />
    public static class PromptParamHelper {
        /// <param name="self">PromptParam object method invoker.</param>
        /// <returns>
        /// Return mapped string to accepted parameter by server, from PromptParam object.
        /// </returns>
        public static string Value(this OAuth2RequestOptions.PromptParam self) {
            // Unlisted values, including a cast 0, return null.
            switch (self) {
            case OAuth2RequestOptions.PromptParam.None:
                return "none";
            case OAuth2RequestOptions.PromptParam.Login:
                return "login";
            case OAuth2RequestOptions.PromptParam.Consent:
                return "consent";
            case OAuth2RequestOptions.PromptParam.SelectAccount:
                return "select_account";
            default:
                return null;
            }
        }
    }
}
