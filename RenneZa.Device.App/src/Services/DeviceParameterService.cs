/*
 * Loads firmware parameter definitions and template parameters from asset files and links each
 * parameter to its template by ParameterId. It merges the groups of inherited firmware into the
 * firmware that lists them, then selects the parameters that fit a firmware version, middleware
 * version and product code. GetAllFirmwareInformation is the root of every path, and the other
 * public methods call it unless a loaded list is passed in. GetFirmwareParameters does the version
 * and product filtering, and ReduceParametersIntoGroups removes duplicates, groups and sorts the
 * result for devices and offline products. Group fields and renamed names are written straight
 * onto the loaded parameter objects, so those objects are shared state between calls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using NuGet.Versioning;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class DeviceParameterService : BaseAssetService, IDeviceParameterService
{
    /// <summary>
    /// Supplies IsReadPic, which decides whether parameters without an ASD command are removed
    /// after loading.
    /// </summary>
    private readonly IDebugService _debugService;

    protected override string AssetFolder => "FirmwareParameters";

    /// <summary>
    /// Used by the DeserializeObject override, so OptionalConverter applies to every model
    /// deserialized through it.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new OptionalConverter() }
    };

    public DeviceParameterService(IDebugService debugService)
    {
        _debugService = debugService;
    }

    /// <summary>
    /// Builds the IP settings from the MK64 entry only, reading its family groups but not its
    /// product groups. First throws if there is no MK64 entry. GroupBy keeps the first parameter
    /// for each fully qualified name, so ToDictionary cannot fail on a duplicate. The five
    /// static-IP lookups throw KeyNotFoundException if a name is missing, and InvalidCastException
    /// if the parameter is not a FirmwareParameter. The four last-known parameters are built here
    /// with fixed ASD command codes instead of being looked up.
    /// </summary>
    public async Task<IPParameters> GetMK64IPParameters()
    {
        // Get all firmware information
        var mk64FirmwareInformation = (await GetAllFirmwareInformation()).First(x => x.FirmwareName == "MK64");

        // Merge all parameters into one dictionary
        var parameterLookup = mk64FirmwareInformation.FamilyParameterGroups.GetOrEmpty().SelectMany(x => x.ParameterGroups.GetOrEmpty()).SelectMany(x => x.AppParameters).GroupBy(x => x.FullyQualifiedName).ToDictionary(x => x.Key, x => x.First());

        // Get the IP Parameters
        var ipParameters = new IPParameters
        {
            IPMode = (FirmwareParameter)parameterLookup["IP.Settings.Mode"],
            StaticIpAddress = (FirmwareParameter)parameterLookup["IP.Settings.Static.Address"],
            StaticSubnetMask = (FirmwareParameter)parameterLookup["IP.Settings.Static.Subnet.Mask"],
            StaticGateway = (FirmwareParameter)parameterLookup["IP.Settings.Static.Gateway"],
            StaticDNS = (FirmwareParameter)parameterLookup["IP.Settings.Static.DNS.Server.IP"],
            LastKnownIpAddress = new FirmwareParameter
            {
                Name = "IP.Settings.Last.Known.Address",
                DataType = ParameterDataType.IpAddress.ToString(),
                ASDCommand = "WA"
            },
            LastKnownSubnetMask = new FirmwareParameter
            {
                Name = "IP.Settings.Last.Known.Subnet.Mask",
                DataType = ParameterDataType.IpAddress.ToString(),
                ASDCommand = "WB"
            },
            LastKnownGateway = new FirmwareParameter
            {
                Name = "IP.Settings.Last.Known.Gateway",
                DataType = ParameterDataType.IpAddress.ToString(),
                ASDCommand = "WC"
            },
            LastKnownDNSServer = new FirmwareParameter
            {
                Name = "IP.Settings.Last.Known.DNS.Server.IP",
                DataType = ParameterDataType.IpAddress.ToString(),
                ASDCommand = "WE"
            },
        };

        // Get the VLAN Parameters
        if (parameterLookup.TryGetValue("VLAN.Tagging.Enable", out var vlanTaggingEnabled))
        {
            // The VLAN parameters are optional. Each one stays unset when the MK64 definition
            // lacks that name.
            ipParameters.VlanTaggingEnabled = (FirmwareParameter)vlanTaggingEnabled;
        }

        if (parameterLookup.TryGetValue("VLAN.Id", out var vlanIdForAllPackets))
        {
            ipParameters.VlanIdForAllPackets = (FirmwareParameter)vlanIdForAllPackets;
        }

        if (parameterLookup.TryGetValue("VLAN.PCP.All", out var pcpForAllPackets))
        {
            ipParameters.PcpForAllPackets = (FirmwareParameter)pcpForAllPackets;
        }

        if (parameterLookup.TryGetValue("VLAN.PCP.SIP", out var pcpForSipPackets))
        {
            ipParameters.PcpForSipPackets = (FirmwareParameter)pcpForSipPackets;
        }

        if (parameterLookup.TryGetValue("VLAN.PCP.RTP", out var pcpForRtpPackets))
        {
            ipParameters.PcpForRtpPackets = (FirmwareParameter)pcpForRtpPackets;
        }

        return ipParameters;
    }

    /// <summary>
    /// A caller that already holds the loaded firmware list can pass it in to avoid reading the
    /// asset files again.
    /// </summary>
    public async Task<List<GroupedFirmwareParameters>> GetOfflineParametersFromProduct(Product product, List<FirmwareInformation>? productInformation = default)
    {
        var allFirmwareInformation = productInformation ?? await GetAllFirmwareInformation();
        return GetOfflineParametersFromProductCache(product, allFirmwareInformation);
    }

    /// <summary>
    /// Deserializes with the shared options so that OptionalConverter takes part. A JSON literal
    /// null gives a null result.
    /// </summary>
    protected override T DeserializeObject<T>(string text)
    {
        return JsonSerializer.Deserialize<T>(text, _jsonSerializerOptions);
    }

    /// <summary>
    /// Reads the template files and the firmware models, and drops entries that are null or have no
    /// FirmwareName. It converts every raw parameter with its template, then applies inheritance.
    /// Last, unless debug IsReadPic is on, it removes parameters that have no ASD command. The
    /// order matters: inheritance merges AppParameters, which exist only after the conversion step.
    /// </summary>
    public async Task<List<FirmwareInformation>> GetAllFirmwareInformation()
    {
        var templateFilesFolder = GetAssetPath("TemplateParameters");
        var templateUris = GetAssetUris(templateFilesFolder);
        // ToList starts every template read here, so they run while the firmware models are being
        // read below.
        var deviceTemplateTasks = templateUris.Select(ReadModel<List<JsonParameter>>).ToList();
        var firmwareInformations = await ReadAllModels<FirmwareInformation>();

        // Filter out nulls
        var allFirmwareInformation = firmwareInformations.Where(x => x is { FirmwareName: not null }).ToList();

        // After WhenAll, Result no longer blocks. The ToDictionary that follows throws
        // ArgumentException if the same ParameterId appears in two template files.
        await Task.WhenAll(deviceTemplateTasks);

        // Take all the Id's and generate a lookup dictionary
        var templateLookup = deviceTemplateTasks
            .SelectMany(x => x?.Result.GetOrEmpty() ?? []) // Select all parameters
            .ToDictionary(x => x.ParameterId, x => x);
        
        // Assign the group information to each parameter and convert it.
        GetAllFirmwareNamesAndGroups();

        // Go through each Inherited parameter and set it's Inherited field. If it has a parent and so on tack on the parent.
        SetInheritance(allFirmwareInformation);
        
        // This runs after inheritance, so the ASD filter also covers parameters copied in from
        // parent firmware. All returns true on an empty Parameters list, so such an entry is kept.
        if (!_debugService.IsReadPic)
        {
            foreach (var information in allFirmwareInformation)
            {
                var uiParameterGroups = information.FamilyParameterGroups.GetOrEmpty() // Get all parameter groups
                    .SelectMany(x => x.ParameterGroups.GetOrEmpty()) // Get all parameter groups
                    .Concat(information.ProductParameterGroups.GetOrEmpty().SelectMany(x => x.ParameterGroups.GetOrEmpty())) // Get all product level parameter groups
                    ;

                // The same group walk as in GetAllFirmwareNamesAndGroups, covering both
                // family-level and product-level version groups.
                foreach (var parameterGroup in uiParameterGroups)
                {
                    // Check each parameter for an ASDCommand
                    parameterGroup.AppParameters = parameterGroup.AppParameters.GetOrEmpty().Where(x => x.Parameters.All(p => p.ASDCommand is not null)).ToList();
                }
            }
        }

        return allFirmwareInformation;

        // Turns every raw parameter of every family and product group into an IAppParameter, using
        // the template found by its ParameterId.
        void GetAllFirmwareNamesAndGroups()
        {
            foreach (var information in allFirmwareInformation)
            {
                var uiParameterGroups = information.FamilyParameterGroups.GetOrEmpty() // Get all parameter groups
                    .SelectMany(x => x.ParameterGroups.GetOrEmpty()) // Get all parameter groups
                    .Concat(information.ProductParameterGroups.GetOrEmpty().SelectMany(x => x.ParameterGroups.GetOrEmpty())) // Get all product level parameter groups
                    ;

                foreach (var parameterGroup in uiParameterGroups)
                {
                    // Replaces the list rather than appending to it, so running this again
                    // rebuilds AppParameters instead of duplicating them.
                    parameterGroup.AppParameters = new List<IAppParameter>();

                    foreach (var parameter in parameterGroup.Parameters.GetOrEmpty())
                    {
                        // Lookup the parameter using the parameter id
                        JsonParameter? template = null;
                        // A parameter with an empty or null ParameterId is converted with a null
                        // template. A non-empty id that is missing from the lookup stops the whole
                        // load. For example, ParameterId "X" with no template named "X" throws.
                        if (!string.IsNullOrEmpty(parameter.ParameterId) && !templateLookup.TryGetValue(parameter.ParameterId, out template))
                        {
                            throw new Exception($"Failed to lookup ParameterId: {parameter.ParameterId}");
                        }

                        // The group metadata is stamped on the raw parameter here.
                        // GetVersionedParameters later overwrites the matching fields on the
                        // converted parameters.
                        parameter.Group = parameterGroup.Name;
                        parameter.GroupDisplayName = parameterGroup.DisplayName;
                        parameter.GroupDisplayNameOverrides = parameterGroup.DisplayNameOverrides;
                        parameter.GroupDescription = parameterGroup.Description;
                        parameter.GroupCategory    = parameterGroup.Category;
                        parameter.GroupPriority    = parameterGroup.Priority;

                        try
                        {
                            parameterGroup.AppParameters.Add(parameter.ConvertToGenericParameter(template));
                        }
                        catch (Exception)
                        {
                            // Logs which parameter failed. The bare throw rethrows the original
                            // exception with its stack trace, so one bad parameter fails the whole
                            // load.
                            NLog.LogManager.GetCurrentClassLogger().Log(NLog.LogLevel.Error, $"Failed to convert: {parameter.Name} {parameter.ParameterId} {parameter.DisplayName}");
                            throw;
                        }
                    }
                }
            }
        }

        // Merges the family groups of each firmware named in Inherits into the firmware that
        // inherits them. Product groups are not inherited. HasInherited marks a firmware as done,
        // so each one is merged once even when it is reached through several children.
        void SetInheritance(List<FirmwareInformation> informations)
        {
            foreach (var information in informations)
            {
                if (information.HasInherited)
                {
                    continue;
                }

                if (information.Inherits == null)
                {
                    // Mark as processed even if we don't inherit
                    information.HasInherited = true;
                    continue;
                }

                // FirmwareName is non-null for every entry because of the earlier filter. Names in
                // Inherits that match no loaded firmware are skipped silently.
                var inheritedFirmwares = allFirmwareInformation.Where(x => information.Inherits.Contains(x.FirmwareName!)).ToList();
                // Parents are completed first, so their groups already hold their own parents'
                // groups. If C inherits B and B inherits A, C receives A's groups through B.
                SetInheritance(inheritedFirmwares);

                UpdateInheritance(l => l.FamilyParameterGroups, (i, list) => i.FamilyParameterGroups = list);
                information.HasInherited = true;

                // Pairs each inherited version group with the child's version groups that have the
                // same firmware and middleware Min/Max values. An unmatched group is added to the
                // child as the same object, not a copy. A matched group has its named parameter
                // groups merged into the child's groups.
                void UpdateInheritance<T>(Func<FirmwareInformation, List<T>> groupSelector, Action<FirmwareInformation, List<T>> setter) where T : VersionGroup
                {
                    var inheritedGroups = inheritedFirmwares.SelectMany(l => groupSelector(l).GetOrEmpty()).ToList();
                    var currentGroups = groupSelector(information).GetOrEmpty().ToList();

                    // Match the inherited version groups with the version groups of this firmware
                    var joinedGroups = inheritedGroups.GroupJoin(currentGroups,
                        x => (x.FirmwareVersion?.Min, x.FirmwareVersion?.Max, x.MiddlewareVersion?.Min, x.MiddlewareVersion?.Max),
                        x => (x.FirmwareVersion?.Min, x.FirmwareVersion?.Max, x.MiddlewareVersion?.Min, x.MiddlewareVersion?.Max),
                        (inheritedGroup, versionGroup) => (inheritedGroup, versionGroup));

                    foreach (var (inheritedGroup, versionGroup) in joinedGroups)
                    {
                        var matchingGroups = versionGroup.ToList();
                        // Ranges must be equal on all four values. A parent range "1.0–2.0" and a
                        // child range "1.0–3.0" count as no match, so the parent group is added
                        // alongside the child's.
                        if (matchingGroups.Count == 0)
                        {
                            // No matching version group so take over the inherited one
                            var groups = groupSelector(information);
                            // If the child has no list yet, the setter gives it a new one holding
                            // only the inherited group.
                            if (groups == null)
                            {
                                setter(information, [inheritedGroup]);
                            }
                            else
                            {
                                groups.Add(inheritedGroup);
                            }
                        }
                        else
                        {
                            foreach (var inheritedVersionParameterGroup in inheritedGroup.ParameterGroups.GetOrEmpty())
                            {
                                var existingGroups = matchingGroups
                                    .SelectMany(x => x.ParameterGroups.GetOrEmpty())
                                    .Where(x => x.Name == inheritedVersionParameterGroup.Name)
                                    .ToList();

                                if (existingGroups.Count == 0)
                                {
                                    // A parameter group name the child lacks is added to the first
                                    // matching version group only.
                                    matchingGroups.First().ParameterGroups.Add(inheritedVersionParameterGroup);
                                }
                                else
                                {
                                    // Inherited parameters go after the child's own in the same
                                    // group. Where first-occurrence rules apply later, the child's
                                    // parameter wins.
                                    existingGroups.First().AppParameters.AddRange(inheritedVersionParameterGroup.AppParameters.GetOrEmpty());
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Groups devices by firmware name, firmware version, middleware version and product code, so
    /// parameter selection runs once per distinct combination. Each device's Parameters is set, and
    /// the method returns the grouped union over all combinations. It returns null only when the
    /// device list is empty.
    /// </summary>
    public async Task<List<GroupedFirmwareParameters>?> GetVersionedParametersForDevices(List<DeviceModel> devices, List<FirmwareInformation>? parameterInformation = null)
    {
        // We do not need to read the parameter information if one is specified as this means that they are in debug mode.

        parameterInformation ??= await GetAllFirmwareInformation();

        var deviceGroups = devices
            .GroupBy(x => (x.FirmwareName, x.FirmwareVersion, x.MiddlewareVersion, x.ProductCode))
            .Select(x =>
            {
                var group = x;
                // ToDictionary throws ArgumentException if two selected parameters still share a
                // FullyQualifiedName.
                var versionedParameters = GetFirmwareParameters(parameterInformation, x.Key.FirmwareName, x.Key.FirmwareVersion, x.Key.MiddlewareVersion, x.Key.ProductCode)
                    .ToDictionary(param => param.FullyQualifiedName);
                return (group, versionedParameters);
            }).ToList();

        if (deviceGroups.Count <= 0)
        {
            return null;
        }

        // When combinations define the same name, the version from the first device group in the
        // list is kept.
        var result = ReduceParametersIntoGroups(deviceGroups.SelectMany(x => x.versionedParameters.Values)).ToList();

        // Loop through the devices and assign the parameters
        foreach (var (deviceGroup, versionedParameters) in deviceGroups)
        {
            var allParameters = versionedParameters.Select(x => x.Value);
            // Every device gets its own list, but the lists hold the same parameter objects. The
            // cast throws InvalidCastException for a device that does not implement
            // ISupportedDevice.
            deviceGroup.ForEach((x) => ((ISupportedDevice)x.Device).Parameters = allParameters.ToList());
        }

        return result;
    }

    /// <summary>
    /// Keeps the first parameter for each fully qualified name and groups the rest by Group. Each
    /// group takes the first non-empty description, category and priority. Hidden parameters still
    /// count toward a group's metadata, but they are left out of FirmwareParameters. A group with
    /// only hidden parameters is dropped. Groups are sorted by priority, with none last: priorities
    /// 2, none and 1 come out as 1, 2, none. The result is lazy, so callers materialize it.
    /// </summary>
    private IEnumerable<GroupedFirmwareParameters> ReduceParametersIntoGroups(IEnumerable<IAppParameter> enumerable)
    {
        return enumerable
            // Group them by their fully qualified name and de-duplicate them. If they are duplicates keep the first as it is the most specific to the firmware version.
            .GroupBy(x => x.FullyQualifiedName).Select(x => (Key: x.Key, Value: x.First()))
            // Turn them back into their App Parameters
            // Group them by their group name and convert the group into a GroupedFirmwareParameters
            .GroupBy(x => x.Value.Group, x => x.Value)
            .Select(x => new GroupedFirmwareParameters
            {
                Name = x.Key,
                DisplayName = MergeDisplayNames(x.Select(p => p.GroupDisplayName), x.Key),
                Description = x.Select(p => p.GroupDescription).FirstOrDefault(p => !string.IsNullOrEmpty(p)),
                Category    = x.Select(p => p.GroupCategory).FirstOrDefault(p => !string.IsNullOrEmpty(p)),
                FirmwareParameters = x.Where(p => !p.IsHidden).ToList(),
                Priority = x.Select(p => p.GroupPriority).FirstOrDefault(p => p != null) ?? int.MaxValue,
            })
            .Where(x => x.FirmwareParameters.GetOrEmpty().Any())
            .OrderBy(x => x.Priority ?? int.MaxValue);
    }

    // Aggregates the DisplayName strings from each AppParameter in a GroupedFirmwareParameters.
    // Unique non-empty values are joined with " / "; falls back to the raw group key when none are set.
    private static string MergeDisplayNames(IEnumerable<string?> displayNames, string fallback)
    {
        // Distinct uses the default string equality, which is case-sensitive. "Audio" and "audio"
        // are both kept and joined.
        var filtered = displayNames.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        return filtered.Count switch
        {
            0 => fallback,
            1 => filtered[0]!,
            _ => string.Join(" / ", filtered)
        };
    }

    /// <summary>
    /// Without a real device, it builds a firmware and middleware version from the highest version
    /// that any group or parameter of this firmware names. Max is used, or Min when Max is missing.
    /// The highest firmware "3.4" becomes "4.4". Values that TryParse rejects, such as "3", are not
    /// counted. If no usable version is found, "0.0" is used, which becomes "1.0" for both.
    /// </summary>
    private List<GroupedFirmwareParameters>? GetOfflineParametersFromProductCache(Product product, List<FirmwareInformation> productInformation)
    {

        var versionGroups = productInformation
            .Where(x => x.FirmwareName == product.FirmwareName)
            .SelectMany(x =>
            {
                return (x.FamilyParameterGroups.GetOrEmpty().Select(v => (v.FirmwareVersion, v.MiddlewareVersion)))
                    .Concat(x.ProductParameterGroups.GetOrEmpty().Select(p => (p.FirmwareVersion, p.MiddlewareVersion)))
                    .Concat(x.FamilyParameterGroups.GetOrEmpty().SelectMany(p => p.ParameterGroups.GetOrEmpty().SelectMany(g => g.AppParameters)).Select(p => (p.FirmwareVersion, p.MiddlewareVersion)))
                    .Concat(x.ProductParameterGroups.GetOrEmpty().SelectMany(p => p.ParameterGroups.GetOrEmpty().SelectMany(g => g.AppParameters)).Select(p => (p.FirmwareVersion, p.MiddlewareVersion)));
            })
            .ToList();

        // Find the max firmware and middleware version
        // Handle nulls and empty lists safely
        var firmwareMaxVersion = versionGroups
            .Select(x => x.FirmwareVersion?.Max ?? x.FirmwareVersion?.Min)
            .MaxBy(x => System.Version.TryParse(x, out var version) ? version : null) ?? "0.0";
        if (System.Version.TryParse(firmwareMaxVersion, out var firmwareVersion))
        {
            // Keeps only major and minor, so "3.4.1" becomes "4.4".
            firmwareMaxVersion = new System.Version(firmwareVersion.Major + 1, firmwareVersion.Minor).ToString();
        }

        var middlewareMaxVersion = versionGroups
            .Select(x => x.MiddlewareVersion?.Max ?? x.MiddlewareVersion?.Min)
            .MaxBy(x => System.Version.TryParse(x, out var version) ? version : null) ?? "0.0";
        if (System.Version.TryParse(middlewareMaxVersion, out var middlewareVersion))
        {
            // A middleware major of 0 becomes 1 instead of staying 0. For example, "0.3" becomes
            // "1.3" and "2.5" becomes "3.5".
            middlewareMaxVersion = new System.Version(middlewareVersion.Major > 0 ? middlewareVersion.Major + 1 : 1, middlewareVersion.Minor > 0 ? middlewareVersion.Minor : 0).ToString();
        }

        var parameters = GetFirmwareParameters(productInformation, product.FirmwareName, firmwareMaxVersion, middlewareMaxVersion, product.ProductCode).ToList();

        // If no parameters are found then return null
        if (parameters.Count <= 0)
        {
            // Callers that merge several products read this null as an empty list.
            return null;
        }

        // Apply grouping and sorting logic
        return ReduceParametersIntoGroups(parameters).ToList();
    }

    /// <summary>
    /// Loads the firmware information once and resolves each product on its own. It then flattens
    /// the groups back into parameters and regroups them over all products. For a duplicated name
    /// the first product's parameter wins, and an empty product list gives an empty list.
    /// </summary>
    public async Task<List<GroupedFirmwareParameters>?> GetOfflineParametersFromProducts(List<Product> products)
    {
        var productInformation = await GetAllFirmwareInformation();
        var parameters = products.SelectMany(x => GetOfflineParametersFromProductCache(x, productInformation).GetOrEmpty()).SelectMany(x => x.FirmwareParameters.GetOrEmpty()).ToList();

        // Apply grouping and sorting logic
        return ReduceParametersIntoGroups(parameters).ToList();
    }

    /// <summary>
    /// Works out the value a device would export for each visible parameter by running it through
    /// its view model. It throws when device.Parameters has not been assigned, for example before
    /// GetVersionedParametersForDevices has run for this device.
    /// </summary>
    public async Task<List<DeviceParameterValueChangedDto>> GetOfflineParametersFromOnlineDevice(ISupportedDevice device, Func<IAppParameter, bool>? filter = null)
    {
        // Initialize Local Variables
        if (device.Parameters == null)
        {
            throw new Exception("Parameters not initialized");
        }

        // Get all the view models and register them to the messenger
        var viewModels = device.Parameters
            .Where(x => !x.IsHidden)
            .Where(x => filter == null || filter(x))
            .Select(ParameterHelper.ConvertToViewModel)
            .ToList();

        // Try Catch so that we can we can remove the Messenger Registration
        try
        {
            // Every view model is enabled and registered with the messenger before the first
            // InitializeAsync call runs.
            viewModels.ForEach(x =>
            {
                x.IsDisabled = false;
                StrongReferenceMessenger.Default.RegisterAll(x);
            });

            var isPolycom = false;

            // Setup each view Model
            foreach (var vm in viewModels)
            {
                // Initialization runs one at a time in list order, and each call receives the full
                // list of view models.
                vm.ValueTasks = ParameterHelper.GetValueTasks(vm, device); // Register Task for processing
                await vm.InitializeAsync(viewModels); // Await The Initialize
                // The page type is read after its own view model has been initialized, so it
                // reflects the value just loaded.
                if (vm.Parameter.FullyQualifiedName == "Device.Settings.Multicast.Multicast.Page.Type" && vm.ExportValue() == "Polycom")
                {
                    isPolycom = true; // The multicast page type is set to Polycom
                }
            }

            // Keeps only the parameters for the page type in use. Those bound to the Standard
            // variant are removed when Polycom is set, and those bound to Polycom otherwise.
            if (isPolycom)
            {
                viewModels.RemoveAll(p => p.Parameter.ListenOnChanged.GetOrEmpty().Contains("DeviceParameterListViewModel:Multicast.Page.Type:Standard"));
            }
            else
            {
                viewModels.RemoveAll(p => p.Parameter.ListenOnChanged.GetOrEmpty().Contains("DeviceParameterListViewModel:Multicast.Page.Type:Polycom"));
            }
        }
        catch (Exception e)
        {
            // The bare throw passes the exception on with its stack trace after writing it to the
            // console.
            Console.WriteLine(e);
            throw;
        }
        finally
        {
            // This runs on both success and failure, unregistering from the messenger and
            // disabling the view models again.
            viewModels.ForEach(x =>
            {
                StrongReferenceMessenger.Default.UnregisterAll(x);
                x.IsDisabled = true;
            });
        }

        // A null exported value becomes an empty string.
        return viewModels.Select(x => new DeviceParameterValueChangedDto
        {
            FullyQualifiedName = x.Parameter.FullyQualifiedName,
            Value = x.ExportValue() ?? string.Empty,
        }).ToList();
    }

    /// <summary>
    /// Selects the parameters of one firmware name, and falls back to the MK64 entries when no
    /// entry has that name. Parameters sharing a fully qualified name keep the first one as is and
    /// rename the later ones: "X", "X.2", "X.3". The renaming changes the loaded objects themselves
    /// and runs each time the lazy result is enumerated. Callers enumerate it once through ToList
    /// or ToDictionary.
    /// </summary>
    private IEnumerable<IAppParameter> GetFirmwareParameters(List<FirmwareInformation> parameterInformation, string firmwareName, string firmwareVersionMaxValue, string middlewareVersionMaxValue, byte? productCode)
    {
        var firmwareSpecificParameterInformation = parameterInformation.Where(x => x.FirmwareName == firmwareName).ToList();
        if (firmwareSpecificParameterInformation.Count == 0)
        {
            firmwareSpecificParameterInformation = parameterInformation.Where(x => x.FirmwareName == "MK64").ToList();
        }

        // Ensure that each Path Parameter is unique
        return firmwareSpecificParameterInformation
            .Select(x => GetVersionedParameters(x, firmwareVersionMaxValue, middlewareVersionMaxValue, productCode))
            .SelectMany(x => x)
            .GroupBy(param => param.FullyQualifiedName)// Group By Name
            .SelectMany(paramGroup =>
            {
                var count = 0;
                foreach (var parameter in paramGroup)
                {
                    if (count++ == 0)
                    {
                        continue;
                    }
                    parameter.Name = $"{parameter.Name}.{count}"; // Rename the Parameter so that we can have multiple parameters with the same name
                }
                return paramGroup;
            });

        // Family groups are filtered at parameter level. A parameter matches when its ProductCodes
        // is null or contains the given code, and its version ranges are null or compatible.
        // Product groups are kept whole when their ProductCodes contains the code, and a null code
        // keeps none of them. Both kinds must then pass the group-level version check.
        static IEnumerable<IAppParameter> GetVersionedParameters(FirmwareInformation information, string firmwareVersion, string middlewareVersion, byte? productCode)
        {
            // Keep only the family groups that still hold parameters matching the product and versions
            var familyGroups = (information?.FamilyParameterGroups ?? Enumerable.Empty<FirmwareVersionGroup>())
                .Select(family =>
                {
                    // The filtered lists are assigned to clones, not to the loaded family and
                    // group objects. The parameter objects inside them are still the loaded ones.
                    var familyClone = family.Clone();
                    familyClone.ParameterGroups = family.ParameterGroups.GetOrEmpty()
                        .Select(parameterGroup =>
                        {
                            var matchingParameters = parameterGroup.AppParameters.GetOrEmpty()
                                .Where(param => (param.ProductCodes == null || (productCode.HasValue && param.ProductCodes.Contains(productCode.Value)))
                                                && (param.FirmwareVersion is null || param.FirmwareVersion.IsVersionCompatible(firmwareVersion))
                                                && (param.MiddlewareVersion is null || param.MiddlewareVersion.IsVersionCompatible(middlewareVersion)))
                                .ToList();

                            // A group with no matching parameters is dropped, and a family with no
                            // groups left is dropped too.
                            if (matchingParameters.Count == 0)
                            {
                                return null;
                            }

                            var groupClone = parameterGroup.Clone();
                            groupClone.AppParameters = matchingParameters;
                            return groupClone;
                        })
                        .Where(parameterGroup => parameterGroup != null)
                        .Select(parameterGroup => parameterGroup!)
                        .ToList();

                    if (familyClone.ParameterGroups.Count == 0)
                    {
                        return null;
                    }

                    return familyClone;
                })
                .Where(family => family != null)
                .Cast<VersionGroup>();

            // Keep only the product groups for this product code
            var productGroups = (information?.ProductParameterGroups ?? Enumerable.Empty<ProductParameterGroup>())
                .Select(group => productCode.HasValue && group.ProductCodes.GetOrEmpty().Contains(productCode.Value) ? group : null)
                .Where(group => group != null)
                .Cast<VersionGroup>();

            return familyGroups.Concat(productGroups)
                .Where(group => group.IsVersionCompatible(firmwareVersion, middlewareVersion))
                .SelectMany(group => group.ParameterGroups ?? Enumerable.Empty<FirmwareGroupParameter>())
                .SelectMany(group =>
                {
                    string? overrideDisplayName = null;
                    // For example, with DisplayNameOverrides {5: "Door Panel"}, product code 5
                    // shows "Door Panel", and any other code shows the group's DisplayName.
                    var resolvedDisplayName = productCode.HasValue && (group.DisplayNameOverrides?.TryGetValue(productCode.Value, out overrideDisplayName) ?? false)
                        ? overrideDisplayName
                        : group.DisplayName;

                    // These writes go onto loaded parameter objects, so a later call with another
                    // product code overwrites GroupDisplayName and the other group fields.
                    group.AppParameters?.ForEach(param =>
                    {
                        param.Group = group.Name;
                        param.GroupDisplayName = resolvedDisplayName;
                        param.GroupDisplayNameOverrides = group.DisplayNameOverrides;
                        param.GroupDescription = group.Description;
                        param.GroupCategory = group.Category;
                        param.GroupPriority = group.Priority;
                    });

                    return group.AppParameters ?? Enumerable.Empty<IAppParameter>();
                });
        }
    }
}
