/*
 * Implements the V1100 host view by forwarding each call directly to the host contract, with no
 * instance ids and no local menu state. The add-in keeps its own menus and calls
 * NotifyMenuItemsChanged or NotifyContextMenuItemsChanged on its own, after which the host rereads
 * them through the adapter. Log messages are the only calls whose arguments are converted.
 */
#region

using System;
using System.AddIn.Pipeline;
using System.Windows;
using SolbeVex.Component.Client.AddIn.AddInViews.V1100;

#endregion

namespace SolbeVex.Component.Client.AddIn.AddInSideAdapters.V1100
{
  class ContractToHostView :  FrameworkAddInView
  {
    readonly Contracts.IClientHostContract contract;
    /// <summary>
    /// Kept for as long as this view exists, which holds a lifetime token on the host contract.
    /// </summary>
    readonly ContractHandle contractHandle;

    public ContractToHostView(Contracts.IClientHostContract contract)
    {
      this.contract = contract;
      contractHandle = new ContractHandle(contract);
    }

    #region LIBRARY METHODS

    #region UI

    public override bool? ShowDialog(System.AddIn.Contract.INativeHandleContract control, string title)
    {
      return contract.ShowDialog(control, title);
    }

    public override void CloseDialog(bool? result)
    {
      contract.CloseDialog(result);
    }

    public override void ShowModelessControl(System.AddIn.Contract.INativeHandleContract control, string title, bool resizeable, int defaultWidth, int defaultHeight)
    {
        contract.ShowModelessControl(control, title, resizeable, defaultWidth, defaultHeight);
    }

    public override void CloseModelessControl(System.AddIn.Contract.INativeHandleContract control)
    {
      contract.CloseModelessControl(control);
    }

    #endregion UI

    #region UI - Menus

        /// <summary>
        /// Only the main menu is signalled; context menu changes need their own call.
        /// </summary>
        public override void NotifyMenuItemsChanged()
        {
            contract.NotifyMenuItemsChanged();
        }

        public override void NotifyContextMenuItemsChanged()
        {
            contract.NotifyContextMenuItemsChanged();
        }

        #endregion UI - Menus

    #region Events

    public override void GotFocus()
    {
      contract.GotFocus();
    }

    #endregion Events

    #region Other

    public override void ShowContextMenu()
    {
      contract.ShowContextMenu();
    }

    public override MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult)
    {
      return contract.ShowMessageBox(message, title, options, image, defaultResult);
    }

    #endregion Other

    #region PERSISTENCE

    public override string LoadProperty(string property)
    {
        return contract.LoadProperty(property);
    }

    public override void SaveProperty(string property, string value)
    {
        contract.SaveProperty(property, value);
    }

    #endregion PERSISTENCE

    #region REMOTE DEBUG

    /// <summary>
    /// Converts the enum by numeric value, passes null as the fourth argument and an empty
    /// dictionary as the extra data, the same way the V1000 view does.
    /// </summary>
    public override void FireLogMessage(LogMessageEventArgs e)
    {
      var parameters = new Contracts.Data.LogMessageEventArgs(e.Message, (Contracts.Data.LogMessageType)e.Type, null, e.TimeStamp,
        new System.Collections.Generic.Dictionary<string,object>()); 

      contract.FireLogMessage(parameters);
    }
    #endregion REMOTE DEBUG

    #endregion

  }
}
