/*
 * Merges a freshly replaced .NET config file with the earlier copy kept beside it as ".bak".
 * ProcessXML picks one of two paths. For ProcessingManager.exe.config it only moves the new file's
 * assemblyBinding block into the old document. For other configs it merges appSettings and client
 * endpoints through a fixed order of helper calls, then swaps the merged sections into the new
 * document. Blank lines of the .bak are recorded first and reinserted afterwards, because the
 * XDocument round trip drops them. Every step adds to one message list, which Log writes at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace UpdateQuinCConfig
{
    class UpdateQuincConfigSimplified
    {
        /// <summary>
        /// assemblyBinding elements declare this namespace, so a lookup by the bare name finds
        /// nothing; runtime, appSettings and client are looked up without a namespace.
        /// </summary>
        static XNamespace ns = "urn:schemas-microsoft-com:asm.v1";

        /// <summary>
        /// Any exception is printed and logged, and Log still runs. The config at args[0] is only
        /// written at the last step of each path, so an earlier failure leaves it untouched.
        /// </summary>
        public void ProcessXML(string[] args)
        {
            List<string> messages = new List<string>();
            try
            {
                if (args[0].EndsWith("ProcessingManager.exe.config", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (File.Exists(args[0] + ".bak") && File.Exists(args[0]))
                    {
                        string backupFilePath =
                           args[0] + ".bak";
                        string filePath = args[0];
                        XDocument newDocument = XDocument.Load(filePath);
                        XDocument backupDocument = XDocument.Load(backupFilePath);

                        var assemblyBinding = newDocument.Descendants(ns + "assemblyBinding").FirstOrDefault();
                        if (assemblyBinding != null)
                        {
                            var runtimeElement = backupDocument.Descendants("runtime").FirstOrDefault();
                            if (runtimeElement != null)
                            {
                                // Old bindings are removed before the new one is added, so one
                                // block remains. Adding an element that belongs to newDocument
                                // inserts a copy and leaves newDocument as it was.
                                runtimeElement.Elements(ns + "assemblyBinding").Remove();
                                runtimeElement.Add(assemblyBinding);
                                // The result is the .bak document with only its bindings replaced,
                                // written over the new file. If the new file has no
                                // assemblyBinding or the .bak has no runtime element, nothing is
                                // written or logged.
                                backupDocument.Save(filePath);
                                messages.Add("Assembly binding node replaced successfully in " + args[0] + " file.");
                            }
                        }
                    }
                    else
                    {
                        messages.Add("No action performed due to unavailability of bakckup file.");
                    }
                }
                else
                {
                    messages.Add("Starting UpdateQuincConfig executing in new code");
                    if (File.Exists(args[0] + ".bak") && File.Exists(args[0]))
                    {
                        string backupFilePath = args[0] + ".bak";
                        string filePath = args[0];
                        string updatedFilePath = "mergedApp.config";
                        // The incoming file is kept as "<path>.new" before the final copy
                        // overwrites it.
                        BackupFile(filePath, filePath + ".new");
                        BackupFilesForDebugging(args[0]);
                        // Blank lines come from the .bak, so the output follows the old file's
                        // spacing.
                        var emptyLinesInfo = FindEmptyLinesWithContext(args[0] + ".bak");

                        XDocument backupDocument = XDocument.Load(backupFilePath);
                        XDocument newDocument = XDocument.Load(filePath);

                        var backupAppSettings = backupDocument.Descendants("appSettings").FirstOrDefault();
                        var newAppSettings = newDocument.Descendants("appSettings").FirstOrDefault();

                        if (backupAppSettings != null && newAppSettings != null)
                        {
                            // Order matters. RemoveDeletedAppSettings must run before
                            // MergeAppSettings, whose lookup of each .bak key in the new file
                            // throws if the key is missing. KeysToOverrideWithNewFile must precede
                            // the copy of .bak values. ModifyUpdatedKeysInNewFile runs last, so
                            // its values win. Example: .bak Foo="x" and new Foo="y" give "x"; a
                            // key only in .bak is dropped; a key only in the new file keeps its
                            // value.
                            RemoveDeletedAppSettings(backupAppSettings, newAppSettings, messages);
                            KeysToOverrideWithNewFile(backupAppSettings, newAppSettings, messages);
                            MergeAppSettings(backupAppSettings, newAppSettings, messages);
                            ModifyUpdatedKeysInNewFile(backupAppSettings, messages);
                        }

                        var backupClient = backupDocument.Descendants("client").FirstOrDefault();
                        var newClient = newDocument.Descendants("client").FirstOrDefault();

                        if (backupClient != null && newClient != null)
                        {
                            MergeEndpoints(backupClient, newClient, messages);
                        }

                       
                        if (newAppSettings != null && backupAppSettings != null)
                        {
                            // backupAppSettings now holds the merged nodes and still belongs to
                            // backupDocument, so ReplaceWith inserts a copy. If the new file lacks
                            // the section, the unmerged .bak section is appended to the root
                            // instead.
                            newAppSettings.ReplaceWith(backupAppSettings);
                        }
                        else if (newAppSettings == null && backupAppSettings != null)
                        {
                            newDocument.Root.Add(backupAppSettings);
                        }

                    
                        if (newClient != null && backupClient != null)
                        {
                            newClient.ReplaceWith(backupClient);
                        }
                        else if (newClient == null && backupClient != null)
                        {
                            newDocument.Root.Add(backupClient);
                        }

                        // Blank lines are restored by text matching on the serialized document.
                        // The result is then parsed again so they persist as whitespace nodes when
                        // saved.
                        var updatedXmlString = ReinsertEmptyLines(newDocument.ToString(),emptyLinesInfo, messages);
                        newDocument = LoadXDocumentWithEmptyLines(updatedXmlString);
                        // Written first to "mergedApp.config" in the working directory, then
                        // copied over the config; that file stays behind.
                        newDocument.Save(updatedFilePath);
                        File.Copy(updatedFilePath, filePath, true);
                    }
                    else
                    {
                        messages.Add("No action performed due to unavailability of bak file.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                messages.Add("Exception occured in ProcessXML: "+ ex.ToString());
            }

            Log(messages);
        }
        /// <summary>
        /// Records each run of whitespace-only lines with the nearest non-blank line above and the
        /// line below it. Example: "&lt;a&gt;", "", "  ", "&lt;b&gt;" gives Before "&lt;a&gt;",
        /// Count 2, After "&lt;b&gt;". Blank lines at the start get a null Before; a run at the end
        /// gets an empty After.
        /// </summary>
        private List<EmptyLineInfo> FindEmptyLinesWithContext(string filePath)
        {
            var emptyLinesInfo = new List<EmptyLineInfo>();

            using (var reader = new StreamReader(filePath))
            {
                string line;
                string previousLine = null;
                int emptyLinesCount = 0;
               
                var lines = new List<string>();

                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                for (int i = 0; i < lines.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                    {
                        emptyLinesCount++;
                    }
                    else
                    {
                        if (emptyLinesCount > 0)
                        {
                            // Capture information about the empty lines block
                            emptyLinesInfo.Add(new EmptyLineInfo
                            {
                                Before = previousLine,
                                Count = emptyLinesCount,
                                After = lines[i]
                            });
                            emptyLinesCount = 0;
                        }

                        // Update previous line only when it's not an empty line
                        previousLine = lines[i];
                    }
                }

                // Handle case where empty lines are at the end of the file
                if (emptyLinesCount > 0)
                {
                    emptyLinesInfo.Add(new EmptyLineInfo
                    {
                        Before = previousLine,
                        Count = emptyLinesCount,
                        After = string.Empty // Indicating no more lines after
                    });
                }
            }

            return emptyLinesInfo;
        }
        /// <summary>
        /// Appends the serialized XML line by line. After each line whose trimmed text equals an
        /// entry's trimmed Before, it adds that entry's Count empty lines. Every matching entry
        /// adds its own blanks, so a Before text that appears on several lines gets blanks after
        /// each of them.
        /// </summary>
        private string ReinsertEmptyLines(string processedXml, List<EmptyLineInfo> emptyLineInfos, List<string> messages)
        {
            var reader = new StringReader(processedXml);
            var updatedXml = new StringBuilder();
            string line;
            int lineNumber = 0;

            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                updatedXml.AppendLine(line);

                foreach (var info in emptyLineInfos)
                {
                    // Check if current line matches the previous line or next line context
                    if ((lineNumber > 0 && line.Trim().Equals(info.Before.Trim())) ||
                        (reader.Peek() != -1 && reader.Peek().ToString().Trim().Equals(info.After.Trim())))
                    {
                        // Insert empty lines after the current line
                        for (int i = 0; i < info.Count; i++)
                        {
                            // One message per inserted blank line, so a run of three logs three
                            // times.
                            messages.Add("Empty Line adding before " + info.Before.Trim() +" and after " + info.After.Trim());
                            updatedXml.AppendLine();
                        }
                    }
                }
            }

            return updatedXml.ToString();
        }

        /// <summary>
        /// IgnoreWhitespace false keeps the reinserted blank lines as whitespace text nodes instead
        /// of dropping them.
        /// </summary>
        private XDocument LoadXDocumentWithEmptyLines(string xmlString)
        {
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = false,
                ConformanceLevel = ConformanceLevel.Document
            };
            using (var reader = XmlReader.Create(new StringReader(xmlString), settings))
            {
                return XDocument.Load(reader);
            }
        }
        /// <summary>
        /// Overwrites an existing destination; a missing source is skipped without a message.
        /// </summary>
        private void BackupFile(string sourceFilePath, string backupFilePath)
        {
            if (File.Exists(sourceFilePath))
            {
                File.Copy(sourceFilePath, backupFilePath, true);
            }
        }
        /// <summary>
        /// The log file name carries the current second, and the file opens in append mode, so two
        /// runs in the same second share one file. A write failure is printed and rethrown; because
        /// ProcessXML calls this outside its try, that exception ends the program.
        /// </summary>
        private void Log(List<string> messages)
        {
            // Define the path to the log file
            string logFolder = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";

            // Ensure the log directory exists
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            string logFilePath = Path.Combine(logFolder, "UpdateQuincConfig_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log");
            try
            {
               

                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    foreach (var message in messages)
                    {
                        string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
                        sw.WriteLine(logMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle exceptions related to logging failure
                Console.WriteLine($"An error occurred while writing to the log file: {ex.Message}");
                throw; // Re-throw the exception if needed
            }
        }
        /// <summary>
        /// Copies the config and its .bak into the log folder under their own names, replacing
        /// copies from an earlier run. Errors are rethrown into ProcessXML's catch before the
        /// config is touched.
        /// </summary>
        private void BackupFilesForDebugging(string sourceFilePath)
        {
            string logFolder = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";

            // Ensure the log folder exists
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            try
            {
                // Check if source file exists
                if (File.Exists(sourceFilePath))
                {
                    // Combine the destination path with the file name
                    string destFilePath = Path.Combine(logFolder,Path.GetFileName(sourceFilePath));

                    // Copy the source file to the destination
                    File.Copy(sourceFilePath, destFilePath, true);
                }
                // Check if source backup file exists
                if (File.Exists(sourceFilePath + ".bak"))
                {
                    // Combine the destination path with the file name
                    string destFilePath = Path.Combine(logFolder, Path.GetFileName(sourceFilePath + ".bak"));
                    // Copy the source file to the destination
                    File.Copy(sourceFilePath + ".bak", destFilePath, true);
                }
            }
            catch (Exception ex)
            {
                // Handle exceptions related to backup failure
                Console.WriteLine($"An error occurred while writing to the log file method BackupFilesForDebugging: {ex.Message}");
                throw; // Re-throw the exception if needed
            }
        }

        /// <summary>
        /// targetAppSettings is the .bak section and sourceAppSettings the new file's. The result
        /// follows the new file's add elements and comments in its order. For every key found in
        /// both files the .bak value is used, except servicepacknumber (any case), which keeps the
        /// new value. The target's children are then replaced by these nodes.
        /// </summary>
        private void MergeAppSettings(XElement targetAppSettings, XElement sourceAppSettings, List<string> messages)
        {
            HashSet<string> processedComments = new HashSet<string>();

            // A duplicate or missing key attribute in the .bak makes ToDictionary throw, which
            // ends the merge in ProcessXML's catch.
            var targetKeyValueLookup = targetAppSettings.Elements("add")
                                                         .ToDictionary(e => e.Attribute("key")?.Value);
            // These keys are left out of the merged nodes, so they vanish from the final
            // appSettings.
            List<string> keys= new List<string>();
            keys.Add("LivePreviewCOA");
            keys.Add("LivePreviewROA");
            keys.Add("SystemSummaryFilterPath");
            keys.Add("UsePDFTronForRedaction");
            // Handle the <add> elements and comments within appSettings
            var validAppSettingsNodes = new List<XNode>();
            foreach (var node in sourceAppSettings.Nodes())
            {

                // Only add elements and comments are kept; whitespace and other elements of the
                // new section are dropped.
                if (node is XElement element && element.Name == "add")
                {
                    string key = element.Attribute("key")?.Value;
                    if (key != null && !keys.Contains(key))
                    {
                        // Handle comments associated with this <add> element
                        var comments = GetComments(element);
                        AddComments(element, comments, processedComments);

                        validAppSettingsNodes.Add(element);
                    }
                }
                else if (node is XComment comment)
                {
                    // Include comments
                    validAppSettingsNodes.Add(comment);
                }
            }

            // Get the source keys for quick lookup
            var sourceAppSettingsLookup = sourceAppSettings.Elements("add")
                                                           .ToDictionary(e => e.Attribute("key")?.Value);

            // First, process existing keys in target element
            foreach (var targetKey in targetAppSettings.Elements("add"))
            {
                string key = targetKey.Attribute("key")?.Value;
                // The indexer throws for a .bak key absent from the new file;
                // RemoveDeletedAppSettings, called earlier, has already removed such keys.
                var sourceKey = sourceAppSettingsLookup[key];

                if (targetKey.Attribute("value")?.Value != sourceKey.Attribute("value")?.Value)
                {
                    var logMessage = "AppSetting difference found Key: "+ key +" value in trunk : " + sourceKey.Attribute("value")?.Value + " value in bak file " + targetKey.Attribute("value")?.Value + ". Final value updating is " + targetKey.Attribute("value")?.Value +".";
                    if (key.ToLower() == "servicepacknumber")
                    {
                        sourceKey.SetAttributeValue("value", sourceKey.Attribute("value")?.Value);
                    }
                    else
                    {
                        // This writes onto the new file's element, which validAppSettingsNodes
                        // already references. The copy made by ReplaceNodes therefore carries the
                        // value, so this loop must finish first. Example: .bak Timeout="30", new
                        // "60" yields "30".
                        sourceKey.SetAttributeValue("value", targetKey.Attribute("value")?.Value);
                    }

                    messages.Add(logMessage);
                }

            }

            // Finally, replace the target appSettings with the merged nodes
            targetAppSettings.ReplaceNodes(validAppSettingsNodes);
        }
        /// <summary>
        /// Forces fixed values onto the merged section after all merging. Key names match
        /// case-sensitively, absent keys are not added, and a message is logged only when a value
        /// changes. Example: runreindexjobs "true" becomes "false".
        /// </summary>
        private void ModifyUpdatedKeysInNewFile(XElement targetAppSettings, List<string> messages)
        {
            Dictionary<string, string> modifiedkeys = new Dictionary<string, string>();
            modifiedkeys.Add("maxviewersizeinmb", "100");
            modifiedkeys.Add("licensegeneratorurl", "https://licensing-service.example");
            modifiedkeys.Add("runreindexjobs", "false");
            modifiedkeys.Add("AgentNotificationInterval", "15");
            modifiedkeys.Add("LegacyS3", "true");
            foreach (var key in modifiedkeys.Keys)
            {
                var keyToUpdate = targetAppSettings.Elements("add").FirstOrDefault(e => e.Attribute("key").Value == key);
                if (keyToUpdate != null && keyToUpdate.Attribute("value").Value != modifiedkeys[key])
                {
                    var logMessage = "AppSetting overriding Key: " + key + " value in trunk : " + keyToUpdate.Attribute("value")?.Value + " value in private content " + modifiedkeys[key] + ".";
                    keyToUpdate.SetAttributeValue("value", modifiedkeys[key]);
                    messages.Add(logMessage);
                }
            }
        }
        /// <summary>
        /// For the listed keys, compared without case, copies the new file's value onto the .bak
        /// element. MergeAppSettings later copies .bak values onto the new elements, so these keys
        /// end with the new value. A message is logged even when the values match.
        /// </summary>
        private void KeysToOverrideWithNewFile(XElement finalAppSettings, XElement newAppSettings, List<string> messages)
        {
            List<string> keys = new List<string>();
            keys.Add("ftkplusliteinstallerurl");
            keys.Add("IsEDDM");
            keys.Add("CloudUploadServiceUrl");
            foreach (string key in keys)
            {
                var keyToUpdate = finalAppSettings.Elements("add").FirstOrDefault(e => e.Attribute("key").Value.ToLower() == key.ToLower());
                var keyWithNewValue = newAppSettings.Elements("add").FirstOrDefault(e => e.Attribute("key").Value.ToLower() == key.ToLower());
                if (keyToUpdate != null && keyWithNewValue != null)
                {
                    var logMessage = "AppSetting value considered from new file Key: " + key + " value in bak file : " + keyToUpdate.Attribute("value")?.Value + " value in new  " + keyWithNewValue.Attribute("value").Value + ".";
                    keyToUpdate.SetAttributeValue("value", keyWithNewValue.Attribute("value").Value);
                    messages.Add(logMessage);
                }
            }
        }
        /// <summary>
        /// targetClient is the .bak client and sourceClient the new one. Named .bak endpoints
        /// missing from the new client are added to it, and a matching name keeps the new version.
        /// The new client must not have a nameless endpoint or a repeated name, or ToDictionary
        /// throws. ReplaceAll then clears the .bak client's attributes and copies in only elements.
        /// Example: .bak A, X and new A, B give A (new), B, X.
        /// </summary>
        private void MergeEndpoints(XElement targetClient, XElement sourceClient, List<string> messages)
        {
            // Get the endpoints in the new file for quick lookup
            var newEndpoints = sourceClient.Elements("endpoint")
                                            .ToDictionary(e => e.Attribute("name")?.Value);
            // Process endpoints in the target file
            foreach (var endpoint in targetClient.Elements("endpoint"))
            {
                string endpointName = endpoint.Attribute("name")?.Value;

                if (endpointName != null)
                {
                    // Get associated comments
                    var comments = GetComments(endpoint);

                    // An unmatched endpoint still belongs to targetClient, so Add places a copy
                    // and the loop over targetClient is not disturbed.
                    if (newEndpoints.ContainsKey(endpointName))
                    {
                        var newEndpoint = newEndpoints[endpointName];

                        // Check if the target endpoint has different attributes
                        if (newEndpoint.Attribute("address")?.Value != endpoint.Attribute("address")?.Value ||
                            newEndpoint.Attribute("binding")?.Value != endpoint.Attribute("binding")?.Value ||
                            newEndpoint.Attribute("contract")?.Value != endpoint.Attribute("contract")?.Value)
                        {
                            endpoint.ReplaceWith(endpoint);
                            messages.Add($"Endpoint: Updating endpoint which is modified in trunk endpoint: {endpoint}.");
                        }
                    }
                    else
                    {
                        // Add the endpoint to the new client if it doesn't exist
                        sourceClient.Add(endpoint);
                        messages.Add($"Endpoint: Adding new endpoint which is not in sourceClient: {endpoint}.");
                    }
                }
            }
            // Replace the children of the target <client> element with those of the updated <client> element
            targetClient.ReplaceAll(sourceClient.Elements());
        }
        /// <summary>
        /// Removes each .bak add element whose key is absent from the new file. ToList takes a
        /// snapshot so removals do not cut the loop short.
        /// </summary>
        private void RemoveDeletedAppSettings(XElement targetAppSettings, XElement newAppSettings, List<string> messages)
        {
            // Get the keys in the new file for quick lookup
            var newSettingsKeys = new HashSet<string>(newAppSettings.Elements("add")
                                                                    .Select(e => e.Attribute("key")?.Value));

            // Remove target settings that are not in the new file
            foreach (var targetSetting in targetAppSettings.Elements("add").ToList())
            {
                string key = targetSetting.Attribute("key")?.Value;

                if (!newSettingsKeys.Contains(key))
                {
                    // Remove comments and the setting element
                    RemoveComments(targetSetting);
                    targetSetting.Remove();
                    messages.Add($"AppSetting removing the key as this is deleted in trunk {targetSetting}.");
                }
            }
        }
        /// <summary>
        /// Like RemoveDeletedAppSettings, but endpoints are matched by address, not name; a renamed
        /// endpoint with an unchanged address is kept.
        /// </summary>
        private void RemoveDeletedEndpoints(XElement targetClient, XElement newClient, List<string> messages)
        {
            // Get the keys in the new file for quick lookup
            var newEndpointsAddresses = new HashSet<string>(newClient.Elements("endpoint")
                                                                    .Select(e => e.Attribute("address")?.Value));

            // Remove target endpoints that are not in the new file
            foreach (var endpoint in targetClient.Elements("endpoint").ToList())
            {
                string address = endpoint.Attribute("address")?.Value;

                if (!newEndpointsAddresses.Contains(address))
                {
                    // Remove comments and the setting element
                    RemoveComments(endpoint);
                    endpoint.Remove();
                    messages.Add($"Endpoints: Removing the end point that is deleted in trunk {endpoint}.");
                }
            }
        }
        /// <summary>
        /// Only comments nested inside the element are removed; sibling comments before it stay.
        /// </summary>
        private void RemoveComments(XElement element)
        {

            foreach (var comment in element.Nodes().OfType<XComment>().ToList())
            {
                comment.Remove();
            }
        }
        /// <summary>
        /// Returns all comments among the element's earlier siblings, in document order.
        /// </summary>
        private XComment[] GetComments(XElement element)
        {
            return element.NodesBeforeSelf().OfType<XComment>().ToArray();
        }
        /// <summary>
        /// Puts each comment directly before the element, visiting them last to first. A comment is
        /// skipped if its trimmed text already precedes the element or was placed earlier in this
        /// merge; processedComments spans one MergeAppSettings call.
        /// </summary>
        private void AddComments(XElement element, XComment[] comments, HashSet<string> processedComments)
        {
            var existingComments = new HashSet<string>(element.NodesBeforeSelf().OfType<XComment>().Select(c => c.Value.Trim()));

            // Add comments in reverse order to maintain the correct order
            foreach (var comment in comments.Reverse())
            {
                string commentValue = comment.Value.Trim();
                if (!processedComments.Contains(commentValue) && !existingComments.Contains(commentValue))
                {
                    element.AddBeforeSelf(comment);
                    processedComments.Add(commentValue);
                    existingComments.Add(commentValue); // Ensure comments are not duplicated in the target file
                }
            }
        }
    }
}
