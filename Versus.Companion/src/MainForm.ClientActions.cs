/*
 * Runs the companion window's user actions: scanning for running and installed players, checking
 * and downloading the official installer, verifying signatures, running the installer, launching
 * the selected player and tailing its logs. Run wraps each action with one busy flag and one
 * cancellation source, disables the action buttons, and restores them in finally. Before starting
 * a downloaded installer or a player executable, the code holds the file open with read-only
 * sharing and compares its SHA-256 with the verified hash. ScanAsync refreshes the shared scan
 * field and the list boxes whose selections later steps read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Runtime;

namespace Versus.Companion {
    sealed partial class MainForm : UiWindow {
        /// <summary>
        /// Only one action runs at a time, so a call made while busy or closing returns at once
        /// without running or reporting anything.
        /// </summary>
        async Task Run(string title, Func<CancellationToken, Task> action) {
            if (busy || closing) return;
            busy=true;
            operation=new CancellationTokenSource();
            cancelButton.Enabled=true;
            cancelButton.Visible=true;
            RefreshUiState();
            foreach(Button button in actionButtons)button.Enabled=false;
            SetOperation(title+"...");
            try{
                await action(operation.Token);
                // The status goes back to Ready only if it still shows the starting title, so a
                // message the action set itself, such as "Installer saved. Not run.", stays
                // visible.
                if(!closing&&operationDetails.Text==Privacy.Redact(title+"..."))SetOperation("Ready");
            }catch(OperationCanceledException){SetOperation("Cancelled or timed out.");AddEvent("Cancelled: "+title);
            }catch(Exception exception){SetOperation("Failed: "+exception.Message);AddEvent(title+": "+exception.Message);if(!closing)UiDialog.Warn(this,title,exception.Message);
            }finally{
                // Cleanup runs on success, cancellation and failure alike, so busy is always
                // cleared. Buttons and UI state are restored only when the window is not closing.
                operation.Dispose();operation=null;busy=false;
                if(!closing){cancelButton.Enabled=false;cancelButton.Visible=false;foreach(Button button in actionButtons)button.Enabled=true;RefreshUiState();}
            }
        }
        async Task ScanAsync(){
            ScanResult result;
            if(closing)return;
            string explicitPath;
            // The scan repeats if settings.PlayerPath changed while the background scan ran, so
            // the stored result always matches the current path, compared case-insensitively.
            do{
                explicitPath=settings.PlayerPath;
                result=await Task.Run(()=>ProcessService.Scan(explicitPath));
                if(closing)return;
            }while(!string.Equals(explicitPath,settings.PlayerPath,StringComparison.OrdinalIgnoreCase));
            scan=result;
            // These identity strings fingerprint each list, and a list is rebuilt only when its
            // fingerprint differs from the last one applied.
            string nextProcessIdentity=string.Join("|",scan.Processes.Select(p=>p.Pid+":"+p.Name+":"+p.Title+":"+p.Window+":"+(p.Visible?"visible":"hidden")+":"+p.CommandLine));
            string nextInstallIdentity=string.Join("|",scan.Installations.Select(i=>i.Path+":"+i.Build+":"+i.SignatureValid+":"+i.Publisher));
            // The flag stays raised while Items and SelectedIndex change, and finally clears it
            // even if the rebuild throws.
            updatingLists=true;
            try{
                if(nextProcessIdentity!=processListIdentity){
                    processes.Items.Clear();
                    foreach(ProcessSnapshot p in scan.Processes)processes.Items.Add(p);
                    // The previous selection is kept by Pid. For example, if Pid 4120 is gone and
                    // three processes remain, index 0 is chosen. An empty list gives -1, and
                    // selectedPid then becomes 0.
                    int keep=scan.Processes.FindIndex(p=>p.Pid==selectedPid);
                    processes.SelectedIndex=keep>=0?keep:(scan.Processes.Count>0?0:-1);
                    selectedPid=processes.SelectedItem is ProcessSnapshot picked ? picked.Pid : 0;
                    processListIdentity=nextProcessIdentity;
                }
                // resetInstallationChoice forces a rebuild even when the fingerprint matches,
                // skips carrying over the previous choice, and is cleared afterwards.
                if(nextInstallIdentity!=installIdentity || resetInstallationChoice){
                    string previous=(!resetInstallationChoice && installed.SelectedItem is Installation chosen)?chosen.Path:"";
                    installed.Items.Clear();
                    foreach(Installation install in scan.Installations)installed.Items.Add(install);
                    int keep=scan.Installations.FindIndex(i=>string.Equals(i.Path,previous,StringComparison.OrdinalIgnoreCase));
                    installed.SelectedIndex=keep>=0?keep:(scan.Installations.Count>0?0:-1);
                    installIdentity=nextInstallIdentity;
                    resetInstallationChoice=false;
                }
            }finally{updatingLists=false;}
            // These follow-up updates run after every completed scan, even when neither list
            // changed.
            UpdateProcessDetails();UpdateOfferedDetails();TryAutoApplyRobloxPriority();RefreshRobloxPerformanceStatus();
        }
        async Task CheckOfficialBuildAsync(CancellationToken token){
            offered=await DownloadService.Check(token);
            UpdateOfferedDetails();
            SetOperation("Official build checked.");
        }
        /// <summary>
        /// The helper's result must be valid, and its SHA-256 must match the download's hash
        /// case-insensitively. Otherwise an InvalidDataException carries the helper's error. On
        /// success, offered is replaced with the downloaded build.
        /// </summary>
        async Task<DownloadedInstaller> GetVerifiedDownload(CancellationToken token){
            SetOperation("Resolving official Roblox download...");
            DownloadedInstaller downloaded=await DownloadService.Download(DownloadProgress(),token);
            SetOperation("Verifying Roblox publisher...");SignatureResult signature=await DownloadService.VerifyInHelper(downloaded.Path,token);token.ThrowIfCancellationRequested();
            if(!signature.Valid || !string.Equals(downloaded.Sha256,signature.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Installer was not approved: "+signature.Error);
            // Size is bytes divided by 1048576. For example, 104857600 bytes shows as "100.0 MiB".
            AddEvent("Downloaded "+(downloaded.Bytes/1048576.0).ToString("0.0")+" MiB. Signature: "+signature.Publisher+". SHA-256: "+downloaded.Sha256);
            offered=new OfferedBuild{Build=downloaded.Build,Host="setup.rbxcdn.com",CheckedUtc=DateTime.UtcNow}; UpdateOfferedDetails();return downloaded;
        }
        async Task InstallRoblox(CancellationToken token){
            // Choosing Back returns normally, so Run reports Ready rather than an error.
            if(scan.Processes.Count>0 && !UiDialog.Ask(this,"Roblox is running","Close Roblox before updating. Download the official installer anyway?","Download","Back"))return;
            DownloadedInstaller downloaded=await GetVerifiedDownload(token);
            if(!UiDialog.Ask(this,"Install Roblox","The Roblox publisher signature is valid.\nRun the official installer now? Windows may ask for confirmation.","Run installer","Not now")){SetOperation("Installer saved. Not run.");return;}
            token.ThrowIfCancellationRequested();
            // Holding the file with FileShare.Read keeps other writers out while it is re-hashed
            // and started. The comparison with != is ordinal and case-sensitive.
            using(FileStream hold=new FileStream(downloaded.Path,FileMode.Open,FileAccess.Read,FileShare.Read)){
                if(WindowsMemoryReader.Sha256(downloaded.Path)!=downloaded.Sha256)throw new InvalidDataException("Installer changed after verification; execution stopped.");
                using(Process installer=Process.Start(new ProcessStartInfo(downloaded.Path){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(downloaded.Path)}) ?? throw new IOException("Windows did not return an installer process.")){
                    SetOperation("Official installer running. Cancel stops waiting; it does not terminate the installer.");
                    // The wait polls every 500 ms. Cancelling throws out of this loop but leaves
                    // the installer running, and disposing the Process only releases its handle.
                    while(!installer.HasExited){token.ThrowIfCancellationRequested();await Task.Delay(500,token);}
                    AddEvent("Installer exited with code "+installer.ExitCode+". Checking installation separately.");
                }
            }
            // A fresh scan decides which status message is shown.
            await ScanAsync();SetOperation(scan.Installations.Count>0?"Roblox detected. Ready to launch.":"Player not detected. Choose the Roblox executable.");
        }
        async Task DownloadInstallerOnly(CancellationToken token){
            // After saving, the folder holding the verified installer is opened in the shell.
            DownloadedInstaller downloaded=await GetVerifiedDownload(token);SetOperation("Verified installer saved. Not run.");OpenShell(Path.GetDirectoryName(downloaded.Path));
        }
        async Task LaunchSelected(CancellationToken token){
            // A running, visible player is focused instead of being launched a second time.
            ProcessSnapshot player=CurrentProcess();if(player!=null && player.Visible){SetOperation(NativeMethods.Focus(player.Window,player.Pid)?"Existing Roblox window focused.":"Roblox is running. Windows kept the current focus.");return;}
            await ScanAsync();
            Installation selected=installed.SelectedItem as Installation;
            // InstallRoblox rescans at its end, so the selection is read again from the refreshed
            // list.
            if(selected==null && UiDialog.Ask(this,"Roblox not found","Download Roblox's official installer? You will be asked before it runs.","Download","Not now")){await InstallRoblox(token);token.ThrowIfCancellationRequested();selected=installed.SelectedItem as Installation;}
            if(selected==null){return;}
            string path=selected.Path;SetOperation("Verifying Roblox before launch...");
            // The file stays held from helper verification through the hash re-check and process
            // start. The launched Process is disposed at once without waiting for it.
            using(FileStream hold=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
                SignatureResult check=await DownloadService.VerifyInHelper(path,token);token.ThrowIfCancellationRequested();
                if(!check.Valid)throw new InvalidDataException("Player signature was not approved: "+check.Error);
                if(check.Sha256!=WindowsMemoryReader.Sha256(path))throw new InvalidDataException("Player executable changed after verification.");
                using(Process.Start(new ProcessStartInfo(path){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)})){}
            }
            AddEvent("Signed Roblox client launched.");SetOperation("Launch requested. Waiting for Roblox...");await ScanAsync();
        }
        /// <summary>
        /// About once a second, this polls the first player log folder off the UI thread. It skips
        /// polling while logFolder is cancelled or the window is closing, and discards a batch when
        /// cancellation happens during the poll.
        /// </summary>
        async Task MonitorLogsAsync(CancellationToken cancel){
            while(!cancel.IsCancellationRequested){
                if(scan.PlayerLogFolders.Length>0 && !logFolder.IsCancellationRequested && !closing){
                    try{
                        string folder=scan.PlayerLogFolders[0];
                        LogBatch batch=await Task.Run(()=>tailer.Poll(folder));
                        if(logFolder.IsCancellationRequested || closing)continue;
                        lastLogRefreshUtc=DateTime.UtcNow;
                        // Only the newest 800 lines are kept. For example, 790 held plus 25 new
                        // gives 815, so the 15 oldest are removed.
                        logLines.AddRange(batch.Lines);if(logLines.Count>800)logLines.RemoveRange(0,logLines.Count-800);
                        logView.Lines=logLines.ToArray();if(batch.Lines.Length>0){logView.SelectionStart=logView.TextLength;logView.ScrollToCaret();}
                        foreach(string warning in detector.Detect(batch))AddEvent("Compatibility warning: "+warning);
                    }catch(Exception exception){AddEvent("Log check failed: "+exception.Message);}
                }
                // Cancelling the token ends the loop by making this delay throw
                // OperationCanceledException.
                await Task.Delay(1000,cancel);
            }
        }
    }
}
