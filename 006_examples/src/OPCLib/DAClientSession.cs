namespace SolreZo.OPCLib
{
    using System;
    using System.Collections.Generic;

    using Calrito.OPCToolbox;
    using Calrito.OPCToolbox.Client;

  /// <summary>   
  /// Client session sample object.
  /// </summary>
  public class DAClientSession : DaSession
  {
    #region Constructor

    /// <summary>
    /// Sample client session constructor 
    /// for description see OPC Toolbox Programmer's guide 
    /// </summary>
    public DAClientSession(string url)
      : base(url)
    {
      this.StateChangeCompleted += HandleStateChanged;
      this.PerformStateTransitionCompleted += HandlePerformStateTransition;
      this.ShutdownRequest += HandleServerShutdown;
      this.ReadCompleted += HandleSessionReadCompleted;
      this.WriteCompleted += HandleSessionWriteCompleted;
      this.GetStatusCompleted += HandleGetServerStatus;
      this.LogonCompleted += HandleLogonCompleted;
      this.LogoffCompleted += HandleLogoffCompleted;   
    }
    #endregion


    static public List<string> ServerStatus { private set; get; } = new List<string>();

    #region Callback Handlers
    /// <summary>
    /// Client session sample callback handler handling state changes.
    /// Called asynchronously when object undergoes a state change.
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="state">new state</param>
    public static void HandleStateChanged(ObjectSpaceElement sender, EnumObjectState state)
    {
      Console.WriteLine(sender + " State Changed - " + state);
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// Client session callback handler handling performed state transition.
    /// Called asynchronously when object's state transition completes.
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="result">operation result</param>
    public static void HandlePerformStateTransition(ObjectSpaceElement sender, UInt32 executionContext, Int32 result)
    {
      if (!ResultCode.SUCCEEDED(result))
      {
        throw new ApplicationException(sender + "  Performed state transition failed! Result: " + result);
      }
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// Client session callback handler handling server shutdown request.
    /// Called asynchronously when server requests a client to shut down gracefully.
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="reason">shutdown reason</param>
    /// <returns>shutdown operation status</returns>
    public static bool HandleServerShutdown(ObjectSpaceElement sender, string reason)
    {
      // tells the server it is okay to perform shutdown
      return true;
    }

    //------------------------------------------------------------------------------
    /// <summary>
    /// Item callback handler handling performed read completed.
    /// Called asynchronously when object's read completes
    /// </summary>
    /// <param name="daSession">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="itemIds">Ids</param>
    /// <param name="itemPaths">paths of items</param>
    /// <param name="values">item values</param>
    /// <param name="results">operations outcome per item</param>
    /// <param name="result">overall operation result</param>
    public static void HandleSessionReadCompleted(
      DaSession daSession,
      UInt32 executionContext,
      string[] itemIds,
      string[] itemPaths,
      ValueQT[] values,
      Int32[] results,
      Int32 result)
    {
      //evaluate results
      if (ResultCode.SUCCEEDED(result))
      {
        Console.WriteLine(daSession + " asynchronous read succeeded! ");

        for (int i = 0; i < itemIds.Length; i++)
        {
          if (!ResultCode.SUCCEEDED(results[i]))
          {
            throw new ApplicationException(
              "Session asynchronous read failed for item " +
              " Item: " + itemIds[i] + 
              " [ResultID: " + results[i] + " ]");
          }
        }
      }
      else
      {
        throw new ApplicationException("Session asynchronous read failed!" + "Result: " + result);
      }
    }
    //------------------------------------------------------------------------------

    /// <summary>
    /// Client session sample callback handler handling completed write operation.
    /// Called asynchronously when session's write operation completes
    /// </summary>
    /// <param name="daSession">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="itemIds">Ids of items</param>
    /// <param name="itemPaths">paths of items</param>
    /// <param name="values">item values</param>
    /// <param name="results">operations outcome per item</param>
    /// <param name="result">overall operation result</param>
    public static void HandleSessionWriteCompleted(
      DaSession daSession, 
      UInt32 executionContext, 
      string[] itemIds,
      string[] itemPaths,
      ValueQT[] values,
      Int32[] results,
      Int32 result)
    {
      //evaluate results

      if (!ResultCode.SUCCEEDED(result))
      {
        throw new ApplicationException("Session asynchronous write failed! " + "Result:" + result);
      }
    }
    //------------------------------------------------------------------------------

    /// <summary>
    /// Client session callback handler handling get status request completion.
    /// Called asynchronously when server responds to get status request 
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="serverStatus">server specific data</param>
    /// <param name="result">operation outcome</param>
    public static void HandleGetServerStatus(
      ObjectSpaceElement sender,
      UInt32 executionContext,
      ServerStatus serverStatus, 
      Int32 result)
    {
      if (ResultCode.SUCCEEDED(result))
      {

        ServerStatus.Add("Vendor info: " + serverStatus.VendorInfo);
        ServerStatus.Add("Product version: " + serverStatus.ProductVersion);
        ServerStatus.Add("State: " + serverStatus.State);
        ServerStatus.Add("Start time: " + serverStatus.StartTime);
        ServerStatus.Add("Last update time: " + serverStatus.LastUpdateTime);
        ServerStatus.Add("Current time: " + serverStatus.CurrentTime);
        ServerStatus.Add("GroupCount: " + serverStatus.GroupCount);
        ServerStatus.Add("Bandwidth: " + serverStatus.Bandwidth);
        for (Int32 i = 0; i < serverStatus.SupportedLcIds.Length; i++)
        {
          ServerStatus.Add("Supported LCID: " + serverStatus.SupportedLcIds[i]);
        }
        ServerStatus.Add("Status info: " + serverStatus.StatusInfo);
      }
        else
      {
        throw new ApplicationException("Asynchronous get server status failed! Result: " + result);
      }
    }


    //------------------------------------------------------------------------------

    /// <summary>
    /// Client session sample callback handler handling logon completion.
    /// Called asynchronously when server responds to logon request.
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="UserName">name of user</param>
    /// <param name="Password">user password</param>
    /// <param name="result">operation outcome</param>
    public static void HandleLogonCompleted(
      ObjectSpaceElement sender, 
      UInt32 executionContext, 
      string UserName,
      string Password,
      Int32 result)
    {
      if (!ResultCode.SUCCEEDED(result))
      {
        throw new ApplicationException("Logon for user:" + UserName + " failed!");
      }      
    }
    //------------------------------------------------------------------------------

    /// <summary>
    /// Client session sample callback handler handling logoff completion.
    /// Called asynchronously when server responds to logoff request.
    /// </summary>
    /// <param name="sender">sender object</param>
    /// <param name="executionContext">client id</param>
    /// <param name="result">operation outcome</param>
    public static void HandleLogoffCompleted(ObjectSpaceElement sender, UInt32 executionContext, Int32 result)
    {
      if (!ResultCode.SUCCEEDED(result))
      {
        throw new ApplicationException("Logoff failed!");
      }
    }
    #endregion
  }
}
