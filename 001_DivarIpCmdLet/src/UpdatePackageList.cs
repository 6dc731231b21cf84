/*
 * Points a package source at a new location, but only after confirming that the JSON package list
 * there is signed with the certificate embedded in TestPackageList. A signature mismatch is logged
 * and ends the cmdlet with a RuntimeException. Otherwise a nested PowerShell instance runs
 * Set-PackageSource and falls back to Register-PackageSource when that returns nothing. Both
 * commands get the same source name and provider values from Constants.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace DivarIpCmdLet
{

  [Cmdlet(VerbsData.Update, "DivarIpPackageList")]
  public class UpdatePackageList : Cmdlet
  {
    /// <summary>
    /// Parameter names for Set-PackageSource and Register-PackageSource respectively; both are
    /// given the same Location value.
    /// </summary>
    private static readonly string CmdNewLocation = "NewLocation";
    private static readonly string CmdLocation = "Location";

    [Parameter(Mandatory = true,
                  ValueFromPipeline = true,
                  Position = 0)]
    public string Location { get; set; }


    protected sealed override void ProcessRecord()
    {
      // Location is read as a file path for the check, so it must name a file that
      // File.ReadAllText can open.
      if (!TestPackageList.CheckSignature(Location))
      {
        String msg = String.Format("Contents of json file {0} do not match its signature.", Location);
        Logger.log(Logger.LogType.Error, msg);
        throw new RuntimeException(msg);
      }
      else
      {
        Logger.log(Logger.LogType.Info, "Signature valid of json file: " + Location);
      }

      using PowerShell ps = PowerShell.Create();
      // Updating is tried first; the register step below runs only when this call returns no
      // objects.
      Command command = new Command("Set-PackageSource");
      command.Parameters.Add(Constants.NameOption, Constants.SourceValue);
      command.Parameters.Add(Constants.ProviderNameOption, Constants.ProviderNameValue);
      command.Parameters.Add(UpdatePackageList.CmdNewLocation, Location);
      ps.Commands.AddCommand(command);
      Collection<PSObject> result = ps.Invoke();

      // Register the source if it could not be updated
      if ((ps.HadErrors && result == null) || !result.Any())
      {
        command = new Command("Register-PackageSource");
        command.Parameters.Add(Constants.NameOption, Constants.SourceValue);
        command.Parameters.Add(Constants.ProviderNameOption, Constants.ProviderNameValue);
        command.Parameters.Add(UpdatePackageList.CmdLocation, Location);
        // Clears the update command so that this Invoke on the same PowerShell instance runs only
        // the register command.
        ps.Commands.Clear();
        ps.Commands.AddCommand(command);
        result = ps.Invoke();
      }

      if ((ps.HadErrors && result == null) || !result.Any())
      {
        Logger.log(Logger.LogType.Error, "Register of json file failed: " + ps.Streams.Error.FirstOrDefault()?.ToString());
        // On failure the error records are written to the pipeline as output objects instead of a
        // result, with no terminating error.
        WriteObject(ps.Streams.Error.ToList());
      }
      else
      {
        Logger.log(Logger.LogType.Info, "Register of json file successful");
        WriteObject(result);
      }
    }
  }
}
