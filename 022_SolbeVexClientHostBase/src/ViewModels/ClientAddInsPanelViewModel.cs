/*
 * Keeps a sorted list of per-add-in panel view models in step with the add-ins of whichever
 * manager is currently selected. Selecting a manager moves the PropertyChanged subscription to it
 * and rebuilds the list, and later "ClientAddIns" changes rebuild it again. Under a lock, a
 * rebuild disposes panels whose add-in is gone, creates panels for new add-ins, sorts by preferred
 * tab index, and reselects the first panel if the selection vanished. Each add-in's own changes
 * are watched too, and only a tab index change re-sorts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using SolbeVex.Common.UI.ViewModels;
using SolbeVex.Common.AppFramework;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Client.HostBase.Core;

namespace SolbeVex.Client.HostBase.ViewModels
{
    public class ClientAddInsPanelViewModel : BaseViewModel
    {
        #region Private Fields

        /// <summary>
        /// Holds one panel per add-in, found by GetClientAddIn. It is kept in
        /// CompareComponentPanelViewModels order.
        /// </summary>
        private List<ClientAddInPanelViewModel> componentPanelViewModels = new List<ClientAddInPanelViewModel>();

        private ClientAddInPanelViewModel   selectedClientAddInPanelViewModel;
        private ClientAddInsManager         selectedClientAddInsManager;

        /// <summary>
        /// Only UpdateComponentPanelViewModels takes this lock.
        /// </summary>
        private readonly object           syncRoot = new object();
        private readonly ILogger          logger;
        private readonly Dispatcher       dispatcher;
        private readonly ExceptionHandler exceptionHandler;

        #endregion

        #region Constructors (1)

        public ClientAddInsPanelViewModel(ILogger logger, Dispatcher dispatcher, ExceptionHandler exceptionHandler)
            : base(dispatcher, exceptionHandler)
        {
            this.logger           = logger;
            this.dispatcher       = dispatcher;
            this.exceptionHandler = exceptionHandler;
        }

        #endregion

        #region Public Properties (2)

        public ClientAddInPanelViewModel[] ClientAddInPanelViewModels
        {
            // Each read returns a new array copy, so binding consumers cannot change the list.
            get { return componentPanelViewModels.ToArray(); }
        }

        public ClientAddInPanelViewModel SelectedClientAddInPanelViewModel
        {
            get { return selectedClientAddInPanelViewModel; }

            set
            {
                if (selectedClientAddInPanelViewModel == value) return;

                selectedClientAddInPanelViewModel = value;
                RaisePropertyChanged("SelectedClientAddInPanelViewModel");
            }
        }

        #endregion

        #region Public Methods (1)

        /// <summary>
        /// Passing the same manager returns early with no rebuild. Passing null unsubscribes the
        /// old manager, and the rebuild then removes every panel.
        /// </summary>
        public void SetSelectedClientAddInsManager(ClientAddInsManager clientAddInsManager)
        {
            if (selectedClientAddInsManager == clientAddInsManager) return;

            if (selectedClientAddInsManager != null)
            {
                selectedClientAddInsManager.PropertyChanged -= OnClientAddInsManagerChanged;
            }

            selectedClientAddInsManager = clientAddInsManager;

            if (selectedClientAddInsManager != null)
            {
                selectedClientAddInsManager.PropertyChanged += OnClientAddInsManagerChanged;
            }

            UpdateComponentPanelViewModels();
        }

        #endregion

        #region Protected Methods (1)

        /// <summary>
        /// Disposes every panel and clears the selection before the base cleanup runs.
        /// </summary>
        protected override void InternalDispose()
        {
            foreach (ClientAddInPanelViewModel componentPanelViewModel in componentPanelViewModels)
            {
                componentPanelViewModel.Dispose();
            }
            selectedClientAddInPanelViewModel = null;    

            base.InternalDispose();
        }

        #endregion

        #region Private Methods (6)

        /// <summary>
        /// For example, with panels for add-ins A and B and a manager now listing B and C, A's
        /// panel is unsubscribed, disposed and removed. C gets a new panel, and B keeps its
        /// existing one.
        /// </summary>
        private void UpdateComponentPanelViewModels()
        {
            ClientAddInProxy[] clientAddIns;
            ClientAddInPanelViewModel[] oldComponentPanelViewModels;

            lock (syncRoot)
            {
                clientAddIns = selectedClientAddInsManager != null ? selectedClientAddInsManager.ClientAddIns : new ClientAddInProxy[0];
                // Removal changes componentPanelViewModels, so the loop walks this snapshot rather
                // than the live list.
                oldComponentPanelViewModels   = componentPanelViewModels.ToArray();

                foreach (ClientAddInPanelViewModel oldComponentPanelViewModel in oldComponentPanelViewModels)
                {
                    if (!clientAddIns.Contains(oldComponentPanelViewModel.GetClientAddIn()))
                    {
                        RemoveComponentPanelViewModel(oldComponentPanelViewModel);
                    }
                }

                foreach (ClientAddInProxy clientAddIn in clientAddIns)
                {
                    if (!componentPanelViewModels.Any(addInViewModel => addInViewModel.GetClientAddIn() == clientAddIn))
                    {
                        AddComponentPanelViewModel(new ClientAddInPanelViewModel(logger, dispatcher, exceptionHandler, clientAddIn));
                    }
                }
                
                // If sorting fails, the failure is only logged, so the notification and
                // reselection below still run on whatever order the list has.
                try
                {
                    componentPanelViewModels.Sort(CompareComponentPanelViewModels);
                }
                catch (Exception exception)
                {
                    logger.LogMessage("Failed sorting ClientAddInPannels", LogMessageType.Error, exception);
                }

                RaisePropertyChanged("ClientAddInPanelViewModels");

                // This also fires when nothing was selected. With no panels left, the selection
                // becomes null.
                if (!componentPanelViewModels.Contains(selectedClientAddInPanelViewModel)) 
                {
                    SelectedClientAddInPanelViewModel = componentPanelViewModels.FirstOrDefault();
                }
            }
        }

        private void AddComponentPanelViewModel(ClientAddInPanelViewModel clientAddInPanelViewModel)
        {
            // Subscribing here lets a PreferredTabIndex change re-sort the list.
            clientAddInPanelViewModel.GetClientAddIn().PropertyChanged += OnClientAddInChanged;
            componentPanelViewModels.Add(clientAddInPanelViewModel);
        }

        private void RemoveComponentPanelViewModel(ClientAddInPanelViewModel clientAddInPanelViewModel)
        {
            // The handler is detached before disposal so a removed add-in no longer triggers
            // sorts.
            clientAddInPanelViewModel.GetClientAddIn().PropertyChanged -= OnClientAddInChanged;
            clientAddInPanelViewModel.Dispose();
            componentPanelViewModels.Remove(clientAddInPanelViewModel);
        }

        /// <summary>
        /// Non-negative indexes sort in ascending order, and all negative indexes sort after them
        /// as equal. For example, indexes 2, -1 and 0 sort as 0, 2, -1. List.Sort is not stable, so
        /// panels with equal keys may change places.
        /// </summary>
        private int CompareComponentPanelViewModels(ClientAddInPanelViewModel left, ClientAddInPanelViewModel right)
        {
            int leftTabIndex  = left.GetClientAddIn().PreferredTabIndex;
            int rightTabIndex = right.GetClientAddIn().PreferredTabIndex;

            if (leftTabIndex < 0 && rightTabIndex < 0) return 0;
            if (leftTabIndex < 0) return 1;
            if (rightTabIndex < 0) return -1;

            return leftTabIndex - rightTabIndex;
        }

        #endregion

        #region Private Event Handlers (2)

        private void OnClientAddInsManagerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            // Other manager property names are ignored.
            if (eventArgs.PropertyName == "ClientAddIns")
            {
                UpdateComponentPanelViewModels();
            }
        }

        private void OnClientAddInChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            // The listed names need no action. A name not listed is thrown as an exception back to
            // the code that raised the event.
            switch (eventArgs.PropertyName)
            {
                case "ClientAddInGuid":
                case "Name":
                case "Version":
                case "DisplayName":
                case "State":
                case "ComponentControl":
                case "MenuItems":
                case "ContextMenuItems":
                {
                    break;
                }
                case "PreferredTabIndex":
                {
                    // Re-sorting reorders the panels but leaves the selected panel unchanged.
                    componentPanelViewModels.Sort(CompareComponentPanelViewModels);
                    RaisePropertyChanged("ClientAddInPanelViewModels");
                    break;
                }
                default:
                {
                    throw CreateUnrecognizedPropertyException(sender, eventArgs.PropertyName);
                }
            }
        }
        #endregion
    }
}
