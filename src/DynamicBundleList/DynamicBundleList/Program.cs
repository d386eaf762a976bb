using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using SoftPro.Select.Client;
using SoftPro.OrderTracking.Client.Lookups;
using SoftPro.Select.Client.Bundles;
using SoftPro.Documents.Client;
using SoftPro.ClientModel;
using System.Reflection;

namespace DynamicBundleList
{
    class Program
    {
        static void Main(string[] args)
        {
            // The server stays open until the CSVs are written, because all work runs inside this
            // using block.
            using( var ss = new SelectServer(new Uri("http://localhost:8094/Dev_KVSelect")))
            {
                //Connect to Server
                Console.WriteLine("Connecting to Devops");
                ss.ChooseProfile += new EventHandler<ChooseProfileEventArgs>(ss_ChooseProfile);
                Console.WriteLine("Default Profile Entered");
                string errorMessage;
                // When authentication fails, the method returns before any lookup or file work,
                // and the using block still disposes the server.
                if (!ss.TryAuthenticate(out errorMessage))
                {
                    Console.WriteLine("Authentication to Server Failed");
                    Console.WriteLine(errorMessage);
                    return;
                }

                MakeBundleCodes(ss);
            }

        }

        static void ss_ChooseProfile(object sender, ChooseProfileEventArgs e)
        {
            // Only the profile whose Path is exactly "Default" is chosen. If none exists,
            // SelectedProfile is left unset.
            var profile = e.AvailableProfiles.Where(t => t.Path == "Default").FirstOrDefault();

            if (profile != null)
            {
                e.SelectedProfile = profile;
            }
        }

        /// <summary>
        /// Will make all bundle codes for states based on title codes and input titles
        /// </summary>
        /// <param name="ss"></param>
        static void MakeBundleCodes(SelectServer ss)
        {

            //Create object to push lookup table information
            Console.WriteLine("Pulling Tables");
            var bundleManager = ss.GetService<IBundleManager>();

            var lookups = ss.GetService<ILookups>();

            LookupQuerySpec waPart = new LookupQuerySpec();
            waPart.Table = "Work Acceptance - Underwriter";
            var lookupList = lookups.QueryTable(waPart);


            LookupQuerySpec waeqPart = new LookupQuerySpec();
            waeqPart.Table = "Work Acceptance - Title Company";
            var lookupListWAEQ = lookups.QueryTable(waeqPart);


            //Find the column positions in the underwriter table
            int columnCounter = 0;
            int positionOfLookupCode = 0;
            int positionOfTitleCompanies = 0;
            foreach (ILookupColumn column in lookupList.Columns)
            {
                if (column.Name == "Lookup Code")
                {
                    // If a column name is absent, the position stays 0 and the first column is
                    // read instead. The counter is added only when the name matches, so the
                    // position equals that column's index.
                    positionOfLookupCode += columnCounter;
                }
                if (column.Name == "Title Companies")
                {
                    positionOfTitleCompanies += columnCounter;
                }
                columnCounter++;
            }

            columnCounter = 0;

            int stateCodePosition = 0; //State (one per state, all other states)
            int lookupCodePosition = 0; //Part A(N)
            int filterPosition = 0; //filter (contains filter string that reflects if the part A(N) is for a specific state or if its for all other states)
            foreach (ILookupColumn column in lookupListWAEQ.Columns)
            {
                if (column.Name == "WAState")
                {
                    stateCodePosition += columnCounter;
                }
                if (column.Name == "Lookup Code")
                {
                    lookupCodePosition += columnCounter;
                }
                if (column.Name == "Profile")
                {
                    filterPosition += columnCounter;
                }
                columnCounter++;
            }


            //Add the WAX Codes and respective Title Code Lists
            //and remove test info
            ListDictionary waxTCodeMap = new ListDictionary();


            foreach (ILookupRow row in lookupList.Rows)
            {
                string tcCode = row[positionOfLookupCode].ToString().ToLower();
                if (tcCode != "test" && tcCode != "x")
                {

                    // ListDictionary.Add throws on a duplicate key. The test and x filter is
                    // case-insensitive because it compares the lowercased text, but the key stored
                    // is the raw lookup value.
                    waxTCodeMap.Add(row[positionOfLookupCode], row[positionOfTitleCompanies]);
                }
            }

            Console.WriteLine("Building code and exception list");
            List<string> bundleCodesList = new List<string>();
            List<string> exceptionList = new List<string>();
            foreach (IBundleInfo bundle in bundleManager.Bundles)
            {
                // Existing bundle names are seeded first, so a derived code that already exists is
                // not added a second time.
                bundleCodesList.Add(bundle.Name);
            }
            foreach (DictionaryEntry waxEntry in waxTCodeMap)
            {
                //Has waxlookup code key (WAX5)
                var waxLookupCode = waxEntry.Key.ToString();

                //Title company lookup codes
                string[] tcCodes = waxEntry.Value.ToString().Split(new char[] { ',' });

                foreach (string tcCode in tcCodes)
                {
                    //Loop all rows in lookup table from 
                    //the title company table
                    //and checking if the TC code matches 
                    //any of the lookup codes

                    string foundCode = "";

                    foreach (ILookupRow tcRow in lookupListWAEQ.Rows)
                    {
                        //Filter all other states combos
                        string tcFilter = tcRow[filterPosition].ToString();
                        // Rows whose Profile text contains "All Other States" are skipped, so only
                        // state-specific rows can produce a code. Contains is case-sensitive.
                        if (!tcFilter.Contains("All Other States"))
                        {

                            //Get the Lookupcode of the 'tcRow' (current row)
                            //and compare it with 'tcCode' (currently being tested)
                            string tcLookupCode = tcRow[lookupCodePosition].ToString();
                            // Spaces are removed on both sides, so "WA 1" matches "WA1". Case
                            // still has to match.
                            if (tcCode.Replace(" ", "") == tcLookupCode.Replace(" ", ""))
                            {

                                //When found, select the state code of that row
                                ILookupValue stateCode = tcRow[stateCodePosition];

                                //Bundle code is the waxTCodeMap key followed by the state code
                                foundCode = waxLookupCode + stateCode;

                                // Only the first matching state row is used. Later rows with the
                                // same title company code are ignored.
                                break;
                            }
                        }
                    }

                    if (foundCode != "")
                    {
                        //Check if bundleCodesList contains bundleCode
                        if (!bundleCodesList.Contains(foundCode))
                        {
                            bundleCodesList.Add(foundCode);
                        }
                    }
                    else
                    {
                        // The Split on ',' keeps any leading spaces, so an entry can be written as
                        // "WAX5, TC3" even though matching ignored those spaces.
                        string tcCodeStr = waxLookupCode + "," + tcCode;
                        exceptionList.Add(tcCodeStr);

                    }
                }
            }

            //Can be used to output code to a file
            DirectoryInfo info = new DirectoryInfo(Assembly.GetEntryAssembly().Location);
            // The path points at the executable file, so Parent is its folder. For
            // .../Proj/bin/Debug/App.exe, three Parents give .../Proj.
            string writeTo = info.Parent.Parent.Parent.FullName;


            Console.WriteLine("Appending Dates");
            //Append dates
            var finalBundleCodes = AppendDates(ss, bundleManager, bundleCodesList);
            Console.WriteLine("Done");
            // Blocks until Enter is pressed, and the CSV files are not written before then.
            Console.ReadLine();

            Console.WriteLine("Printing CSVs");
            //To file
            //Print to csv
            string csvFolder = Path.Combine(writeTo, "CSVCodes");
            string title = "DynamicBundleCodes.csv";
            string headers = "PackageName,LastUpdated,Notes";
            PrintFinalCSV(csvFolder, title, headers, finalBundleCodes);

            title = "ExcpetionCodes.csv";
            PrintFinalCSV(csvFolder, title, "",exceptionList);


        }

        static void PrintFinalCSV(string writeTo, string title, string headers, List<string> FinalBundleCodesList)
        {
            if (!Directory.Exists(writeTo))
            {
                Directory.CreateDirectory(writeTo);
            }

            string fileName = Path.Combine(writeTo, title);

            //CSV
            //PackageName,LastUpdated,Notes
            using (StreamWriter outputFile = new StreamWriter(fileName, true))
            {
                if(headers!="")
                {
                    outputFile.WriteLine(headers);
                }
                foreach (string bundleCode in FinalBundleCodesList)
                {
                    // Every entry gets a trailing comma, including entries that already end with
                    // one.
                    string csvLine = bundleCode + ",";

                    outputFile.WriteLine(csvLine);
                }
            }
        }

        static List<string> AppendDates(SelectServer ss, IBundleManager BundleManager, List<string> bundleCodesList)
        {
            Console.WriteLine(" - Geting Documents");
            var docManager = ss.GetService<IDocumentManager>();

            ListDictionary enabledDocumentsAndUpdatedTime = new ListDictionary();

            //Create list of enabled forms and when they were last updated
            foreach (var document in docManager.Documents)
            {
                // Only the first enabled document with a given title is kept. The Contains check
                // stops Add from throwing on a repeated title.
                if (document.Enabled && !enabledDocumentsAndUpdatedTime.Contains(document.Title))
                {
                    Console.WriteLine(document);
                    enabledDocumentsAndUpdatedTime.Add(document.Title, document.LastModifiedOn);
                }

            }

            Console.WriteLine(" - Looping Bundles");


            //Final bundle codes with dates 
            List<string> finalBundleCodes = new List<string>();

            foreach (var bundle in BundleManager.Bundles)
            {
                //chec that bundle is in the list

                if (bundleCodesList.Contains(bundle.Name))
                {
                    Console.WriteLine(" - - Getting date for: " + bundle.Name);
                    IBundleManifest manifest = BundleManager.GetBundleManifest(bundle);

                    IEnumerable<IBundleItem> items = manifest.Items;

                    string latest = GetDate(items, enabledDocumentsAndUpdatedTime);

                    finalBundleCodes.Add(bundle.Name + "," + latest + ",");
                }
                else
                {
                    finalBundleCodes.Add(bundle.Name + ",,");
                }
            }



            return finalBundleCodes;
        }

        static string GetDate(IEnumerable<IBundleItem> items, ListDictionary enabledDocumentsAndUpdatedTime)
        {
            // Floor date. If no manifest item matches an enabled document, this value is returned
            // as the bundle's date, and older document dates never replace it.
            DateTime latestDateTimeOfFormsInPackage = new DateTime(1984, 1, 1);


            foreach (var item in items)
            {
                foreach (DictionaryEntry entry in enabledDocumentsAndUpdatedTime)
                {
                    string textInFolder = entry.Key.ToString();
                    // Titles and item names are compared ignoring case and spaces.
                    if (textInFolder.ToLower().Replace(" ", "") == item.Name.ToLower().Replace(" ", ""))
                    {
                        //Compare the dates
                        DateTime dateOfFormInManifestsFormsInFolder = Convert.ToDateTime(entry.Value.ToString());


                        //Compares and stores date within that is latest
                        //will say if zero == the same date
                        int result = DateTime.Compare(dateOfFormInManifestsFormsInFolder, latestDateTimeOfFormsInPackage);
                        if (result > 0)
                        {
                            latestDateTimeOfFormsInPackage = dateOfFormInManifestsFormsInFolder;
                        }
                    }
                }
            }

            Console.WriteLine(latestDateTimeOfFormsInPackage.ToString());
            // The result is formatted in the current culture and goes into the CSV as written.
            return latestDateTimeOfFormsInPackage.ToString();
        }
    }
}
