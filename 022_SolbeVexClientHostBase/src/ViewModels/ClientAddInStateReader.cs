/*
 * Turns an add-in proxy's current state into the tab header, status message and two visibilities a
 * view binds to. Each public property re-reads the proxy's State on every call, so the values
 * follow state changes with no caching. For every state except Loaded, the texts come from a table
 * built once in the constructor. Loaded is worked out fresh on each read, and a state in neither
 * place throws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SolbeVex.Client.HostBase.Core.State;
using SolbeVex.Client.HostBase.Core;

namespace SolbeVex.Client.HostBase.ViewModels
{
    public class ClientAddInStateReader
    {
        #region Private Types (2)

        /// <summary>
        /// One set of display values for a state; as a struct it is returned by value, so callers
        /// get copies.
        /// </summary>
        private struct StateDisplay
        {
            public string TabHeader;
            public string StatusMessage;
            public Visibility StatusMessageVisibility;
            public Visibility ComponentControlVisibility;
        }

        #endregion

        #region Private Fields
        
        /// <summary>
        /// Each {0} is filled with the add-in's DisplayName through string.Format.
        /// </summary>
        private const string ERROR_MSG     = "An problem occurred trying to load {0}.";
        private const string UNLOADING_MSG = "Component {0} is unloading...";
        private const string LOADING_MSG   = "Component {0} is loading. Please wait...";

        private ClientAddInProxy addIn;
        private Dictionary<ClientAddInState, StateDisplay> stateLookup;

        #endregion
        
        #region Constructors (1)

        public ClientAddInStateReader(ClientAddInProxy clientAddIn)
        {
            if (clientAddIn == null) throw new ArgumentNullException();

            addIn = clientAddIn;
            // The table is built once, so these headers and messages keep the DisplayName the
            // proxy had at construction. Created and Loading show the same text, and Unloaded adds
            // no suffix, so its header is just the display name.
            stateLookup = new Dictionary<ClientAddInState, StateDisplay>
            {
                {ClientAddInState.Created, State(" - Loading", LOADING_MSG)},
                {ClientAddInState.Error, State(" - Error", ERROR_MSG)},
                {ClientAddInState.Unloaded, State(string.Empty, UNLOADING_MSG)},
                {ClientAddInState.Loading, State(" - Loading", LOADING_MSG)},
                {ClientAddInState.Unloading, State(" - Unloading", UNLOADING_MSG)},
            };
        }

        #endregion

        #region Public Properties (4)

        public string TabHeader
        {
            get { return CurrentState().TabHeader; }
        }

        public string StatusMessage
        {
            get { return CurrentState().StatusMessage; }
        }

        public Visibility StatusMessageVisibility
        {
            get { return CurrentState().StatusMessageVisibility; }
        }

        public Visibility ComponentControlVisibility
        {
            get { return CurrentState().ComponentControlVisibility; }
        }

        #endregion

        #region Private Methods (3)

        /// <summary>
        /// Loaded is checked before the table because it has no entry there. For example, state
        /// Error with DisplayName "Maps" gives header "Maps - Error", message "An problem occurred
        /// trying to load Maps.", the message visible and the control hidden.
        /// </summary>
        private StateDisplay CurrentState()
        {
            if (addIn.State == ClientAddInState.Loaded) return LoadedState();

            if (!stateLookup.ContainsKey(addIn.State))
            {
                throw new Exception("Unrecognized " + typeof(ClientAddInState).Name + " value provided: " + addIn.State);
            }

            return stateLookup[addIn.State];
        }

        /// <summary>
        /// This is rebuilt on every read, so a control that is set or cleared later shows up. The
        /// error message appears only when there is no control; otherwise the message is null and
        /// hidden. ComponentControlVisibility stays Visible in both cases.
        /// </summary>
        private StateDisplay LoadedState()
        {
            return new StateDisplay
            {
                TabHeader                    = addIn.DisplayName,
                StatusMessage                = addIn.ComponentControl == null ? string.Format(ERROR_MSG, addIn.DisplayName) : null,
                StatusMessageVisibility      = addIn.ComponentControl == null ? Visibility.Visible : Visibility.Hidden,
                ComponentControlVisibility   = Visibility.Visible
            };
        }

        /// <summary>
        /// Called from the constructor after addIn is assigned. It always shows the message and
        /// hides the component control.
        /// </summary>
        private StateDisplay State(string tabHeader, string statusMessage)
        {
            return new StateDisplay
            {
                TabHeader                = addIn.DisplayName + tabHeader,
                StatusMessage            = string.Format(statusMessage, addIn.DisplayName),
                StatusMessageVisibility  = Visibility.Visible,
                ComponentControlVisibility = Visibility.Hidden
            };
        }

        #endregion
    }
}
