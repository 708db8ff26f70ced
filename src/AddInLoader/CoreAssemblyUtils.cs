/*
 * Builds a lookup from assembly file names to absolute paths for a fixed set of assemblies under
 * the installation root, and answers whether a given name is in it and where that file lives. The
 * three name lists are merged once, when the class is first initialized, into a map keyed by
 * lowercase file name. Each entry is resolved against AddInLoadContext.RootDirectory and kept only
 * if something exists at that path. When two lists share a file name, the list merged first keeps
 * it and the later entry is logged and skipped. Lookups lowercase and trim the incoming name, so
 * matching ignores case and surrounding spaces.
 */
using AddInLoader.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;

namespace AddInLoader;

// An assembly is marked as core assembly (loaded from Autodesk Revit installation folder) if it is an 'add-in assembly as part of the installation, those are the assemblies that live in the Program folder as opposed to the Bin folder.'
internal static class CoreAssemblyUtils
{
    /// <summary>
    /// Entries are paths relative to the installation root. Bare names resolve directly in the
    /// root, and "Addins\..." names resolve in that subfolder. Only the file-name part becomes the
    /// lookup key, so the folder matters for locating the file but not for matching. This set is
    /// merged last, so it loses any file-name clash with the other two sets.
    /// </summary>
    private static readonly ImmutableHashSet<string> RevitCoreSharedAssemblies =

        [
            // Seems like Bin path
            @"AdWindows.dll",
            "Autodesk.UI.Themes.dll",
            "Autodesk.UI.Windows.dll",
            "Autodesk.UI.Windows.WebOnDesktop.dll",
            "Autodesk.Weave.Wpf.dll",
            "AdpSDKCSharpWrapper.dll",
            "EcotectAPI.dll",
            "RS.Enterprise.Common.Client.Helper.dll",
            "RS.Enterprise.Common.ClientServer.DataContract.dll",
            "RS.Enterprise.Common.ClientServer.Helper.dll",
            "RS.Enterprise.Common.ClientServer.PermissionSource.dll",
            "RS.Enterprise.Common.ClientServer.Proxy.dll",
            "RS.Enterprise.Common.ClientServer.ServiceContract.Local.dll",
            "RS.Enterprise.Common.ClientServer.ServiceContract.Model.dll",
            "RS.Enterprise.Utility.dll",

            // Seems like Bin path
            @"Autodesk.RevitServer.Social.dll",
            @"Autodesk.C4R.Model.Client.dll",
            @"Autodesk.C4R.Model.Common.dll",
            @"Autodesk.C4R.Versioning.Client.dll",
            @"Autodesk.Management.Client.dll",
            @"Autodesk.Revit.Config.Client.dll",
            @"Autodesk.RevitServer.Storage.dll",

            // Seems like add-in folder path
            @"Addins\PnIDModeler\Autodesk.Storage.Client.dll",
            @"Addins\PnIDModeler\Autodesk.ProcessPower.P360.Data.dll",
            @"Addins\PnIDModeler\Autodesk.AspNetCore.dll",
            @"Addins\ConnectedDesktop\Autodesk.DesktopConnector.API.dll"
        ];

    // Core assemblies used for product localization
    private static readonly ImmutableHashSet<string> RevitAdditionsCoreAssemblies =
        [
            @"Addins\AddInsManager\Autodesk.Addin.AddInsManager.dll",
            @"Addins\AddInsManager\Autodesk.AddInsManagerDB.dll",
            @"Addins\AlignMultipleAnnotations\Autodesk.AlignMultipleAnnotations.dll",
            @"Addins\AnalyticalAutomationTools\Autodesk.AnalyticalAutomationTools.dll",
            @"Addins\Assistant\Autodesk.Assistant.Application.dll",
            @"Addins\Assistant\Autodesk.Assistant.ServerRegistry.dll",
            @"Addins\ATFTranslationServer\Autodesk.ATFTranslationServer.DBApplication.dll",
            @"Addins\Autodesk.Revit.GeneratedUi\Autodesk.Revit.GeneratedUi.Application.dll",
            @"Addins\AutoLoader\Autodesk.AutoLoader.Application.dll",
            @"Addins\BatchPrint\Autodesk.BatchPrint.Application.dll",
            @"Addins\BatchPrint\Autodesk.BatchPrint.Utilities.dll",
            @"Addins\BatchPrint\BatchPrint.dll",
            @"Addins\CivilAlignments\AecAlignmentCLR.dll",
            @"Addins\CivilAlignments\Autodesk.CivilAlignments.Application.dll",
            @"Addins\CivilAlignments\Autodesk.CivilAlignments.DBApplication.dll",
            @"Addins\CloudWorksharing\Autodesk.Revit.CloudWorksharing.DocumentManagement.dll",
            @"Addins\CloudWorksharing\Autodesk.Revit.CloudWorksharing.ModelOperations.dll",
            @"Addins\CloudWorksharingUI\Autodesk.Revit.CloudWorksharing.UI.Abstractions.dll",
            @"Addins\CloudWorksharingUI\Autodesk.Revit.CloudWorksharing.UI.dll",
            @"Addins\CommonAdditionalUI\Autodesk.CommonAdditionalUI.Application.dll",
            @"Addins\ConnectedDesktop\ConnectedDesktopDB.dll",
            @"Addins\ConnectedDesktop\ConnectedDesktopUI.dll",
            @"Addins\CoordinationModel\Autodesk.CoordinationModel.NavisworksApplication.dll",
            @"Addins\CoordinationModel\Autodesk.CoordinationModelDB.dll",
            @"Addins\CoordinationModel\Autodesk.CoordinationModelUI.dll",
            @"Addins\DynamoPlayerForRevit\Autodesk.DynamoPlayerForRevit.Application.dll",
            @"Addins\ElectricalAnalysis\Autodesk.ElectricalAnalyticalPowerDistributableNodeUI.Application.dll",
            @"Addins\ElectricalAnalysis\Autodesk.ElectricalConductorCableUI.Application.dll",
            @"Addins\EnergyAnalysis\Autodesk.EnergyAnalysis.Application.dll",
            @"Addins\EnergyModelGuide\Autodesk.EnergyModelGuide.Application.dll",
            @"Addins\eTransmitForRevit\eTransmitForRevit.dll",
            @"Addins\eTransmitForRevit\eTransmitForRevitDB.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.AECDMTransmitter.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.ApplicationExtensions.Abstractions.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.ApplicationExtensions.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudConfiguration.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudWorksharing.Clients.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudWorksharing.DocumentExtensions.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudWorksharing.ModelData.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudWorksharing.ModelEditingPermissions.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.CloudWorksharingAPI.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.DocumentExtensions.Abstractions.dll",
            @"Addins\ExtendedAPIs\Autodesk.Revit.DocumentExtensions.dll",
            @"Addins\ExtendedProperties\Autodesk.ExtendedProperties.DBApplication.dll",
            @"Addins\ExtendedProperties\Autodesk.ExtendedProperties.Model.dll",
            @"Addins\ExtendedProperties\Autodesk.ExtendedProperties.UIApplication.dll",
            @"Addins\ExternalDataMgr\Autodesk.ExternalDataMgrUI.Application.dll",
            @"Addins\FabricationPartBrowser\FabricationPartBrowser.dll",
            @"Addins\FormaAnalysisUI\Autodesk.Addin.FormaAnalysisUI.dll",
            @"Addins\FormaOpenIn\Autodesk.Addin.FormaOpenIn.dll",
            @"Addins\FormaOpenIn\Autodesk.ScenarioClient.dll",
            @"Addins\FormItConverter\ATFWrapper.dll",
            @"Addins\FormItConverter\AXMImporter.dll",
            @"Addins\FormItConverter\AXMImporterAddon.dll",
            @"Addins\FormItConverter\FormItConversionAnalytics.dll",
            @"Addins\FormItConverter\FormItConverterRibbon.dll",
            @"Addins\FormItConverter\FormItDotNetWrapper.dll",
            @"Addins\FormItConverter\RFAToAXMAddon.dll",
            @"Addins\FormItConverter\WSMDotNetWrapper.dll",
            @"Addins\GenerativeDesignForRevit\Autodesk.GenerativeDesignForRevit.Application.dll",
            @"Addins\Geolocation\Autodesk.Revit.Geolocation.DBApplication.dll",
            @"Addins\Geolocation\Autodesk.Revit.Geolocation.UIApplication.dll",
            @"Addins\HCLoadsAnalysis\Autodesk.HCLoadsAnalysis.Application.dll",
            @"Addins\HostFinishAutomation\Autodesk.HostFinishAutomation.Application.dll",
            @"Addins\IFCExporterUI\Autodesk.IFC.Export.UI.dll",
            @"Addins\IFCUpgrader\Autodesk.IFC.Export.Upgrader.dll",
            @"Addins\IssuesManagement\Autodesk.Revit.Addin.Support.dll",
            @"Addins\IssuesManagement\Autodesk.Revit.API.Wrappers.dll",
            @"Addins\IssuesManagement\Autodesk.Revit.APIUI.Wrappers.dll",
            @"Addins\IssuesManagement\Autodesk.Revit.Issues.Management.dll",
            @"Addins\IssuesManagement\Autodesk.Revit.SSONETUI.Wrappers.dll",
            @"Addins\Keynote\KeynoteDBServer.dll",
            @"Addins\Keynote\KeynoteUIServer.dll",
            @"Addins\LCASUIClient\Autodesk.LCASUIClient.dll",
            @"Addins\Lightbox\Autodesk.LightboxDB.dll",
            @"Addins\Lightbox\Autodesk.LightboxUI.dll",
            @"Addins\LoadAutodeskFamily\Autodesk.LoadAutodeskFamily.Application.dll",
            @"Addins\MacroManagerUI\Autodesk.MacroManagerUI.dll",
            @"Addins\MemberForces\Autodesk.MemberForces.Application.dll",
            @"Addins\MEPCalculation\Autodesk.MEP.FittingCalculation.DBApplication.dll",
            @"Addins\MEPCalculation\Autodesk.MEP.FittingCalculationCLI.Application.dll",
            @"Addins\MEPCalculation\Autodesk.MEP.FittingCalculationUI.Application.dll",
            @"Addins\MEPCalculation\Autodesk.MEP.PressureLossReport.Application.dll",
            @"Addins\MEPCalculation\Autodesk.MEP.SegmentCalculation.DBApplication.dll",
            @"Addins\MEPSizingCalculator\Autodesk.Addin.MEPSizingCalculator.dll",
            @"Addins\ModelBrowser\Autodesk.Entitlement.Utilities.dll",
            @"Addins\ModelBrowser\Autodesk.RevitApplicationHome.Application.dll",
            @"Addins\ModelBrowser\Autodesk.RevitApplicationHome.Utilities.dll",
            @"Addins\Numbering\Autodesk.NumberingUI.dll",
            @"Addins\OrderData\Autodesk.OrderData.dll",
            @"Addins\ParametersServiceDB\Autodesk.ParametersService.DB.dll",
            @"Addins\PnIDModeler\Autodesk.PnIDModeler.Application.dll",
            @"Addins\PnIDModeler\Autodesk.PnIDModeler.Client.dll",
            @"Addins\PointCloudSnappingServer\Autodesk.PointCloudSnappingServer.Application.dll",
            @"Addins\ProjectBrowser\Autodesk.Revit.ProjectBrowser.Application.dll",
            @"Addins\RaaSForRevit\Autodesk.Revit.CloudRendering.Application.dll",
            @"Addins\RaaSForRevit\Autodesk.Revit.CloudRendering.SPD.Exporter.dll",
            @"Addins\RaaSForRevit\Autodesk.Revit.CloudRendering.SPD.InternalAccess.dll",
            @"Addins\RaaSForRevit\Autodesk.Revit.CloudRendering.SPD.Utils.dll",
            @"Addins\RaaSForRevit\NeonRenderingServiceAPI.dll",
            @"Addins\Rebar\Autodesk.BendingDetails.DB.dll",
            @"Addins\Rebar\Autodesk.BendingDetails.UI.dll",
            @"Addins\Rebar\Autodesk.FreeFormRebar.DB.dll",
            @"Addins\Rebar\Autodesk.RebarSplice.DB.dll",
            @"Addins\Rebar\Autodesk.RebarSplice.UI.dll",
            @"Addins\Rebar\Autodesk.Reinforcement.Utilities.dll",
            @"Addins\Rebar\Autodesk.ReinforcementNumbering.Application.dll",
            @"Addins\ResetTitleBlockPositions\Autodesk.ResetTitleBlockPositions.dll",
            @"Addins\ResultsManagerExplorer\Autodesk.ResultsBuilder.DBApplication.dll",
            @"Addins\ResultsManagerExplorer\Autodesk.ResultsExplorer.Application.dll",
            @"Addins\ResultsManagerExplorer\Autodesk.ResultsManager.Application.dll",
            @"Addins\ResultsManagerExplorer\Autodesk.StructuralRibbon.Application.dll",
            @"Addins\RevisionsOnSheetUI\Autodesk.RevisionsOnSheetUI.dll",
            @"Addins\RouteAnalysis\Autodesk.RouteAnalysis.Application.dll",
            @"Addins\RouteAnalysis\Autodesk.RouteAnalysis.DBApplication.dll",
            @"Addins\RouteAnalysis\Simulex.Net.dll",
            @"Addins\SectionProperties\Autodesk.SectionProperties.Application.dll",
            @"Addins\SharedViews\Autodesk.Revit.SharedViews.Application.dll",
            @"Addins\SiteLinker\Autodesk.LinkTopography.Commands.Application.dll",
            @"Addins\SiteLinker\Autodesk.LinkTopography.Parser.dll",
            @"Addins\SiteLinker\Autodesk.LinkTopography.Parser.LMVTKInterop.dll",
            @"Addins\SiteUI\Autodesk.SiteUI.dll",
            @"Addins\SpaceNaming\Autodesk.SpaceNaming.Application.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnections.ASDynamicProfiles.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnections.ASIFC.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnections.ASRvtFamilyMapping.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnections.ASRvtGeomConversions.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnections.ASRvtModeler.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnectionsDB.dll",
            @"Addins\SteelConnections\Autodesk.SteelConnectionsUI.dll",
            @"Addins\TagByExample\Autodesk.TagByExample.dll",
            @"Addins\TotalCarbonAnalysis\Autodesk.TotalCarbonAnalysis.Abstractions.dll",
            @"Addins\TotalCarbonAnalysis\Autodesk.TotalCarbonAnalysis.Application.dll",
            @"Addins\TotalCarbonAnalysis\Autodesk.TotalCarbonAnalysis.Domain.dll",
            @"Addins\TwinmotionForRevit\Autodesk.DatasmithFacadeWrapper.dll",
            @"Addins\TwinmotionForRevit\Autodesk.DatasmithRevitExporter.dll",
            @"Addins\TwinmotionForRevit\Autodesk.DatasmithRevitExporterResources.dll",
            @"Addins\TwinmotionForRevit\Autodesk.TwinmotionForRevit.dll",
            @"Addins\UnifiedParameters\Autodesk.UnifiedParameters.Application.dll",
            @"Addins\ViewPositions\Autodesk.ViewPositionsUI.dll",
            @"Addins\ViewSheetSet\Autodesk.ViewSheetSetUI.dll",
            @"Addins\WorkSharingMonitor\Autodesk.WorksharingMonitor.Application.dll",
            @"Addins\WorkSharingMonitor\Autodesk.WorksharingMonitor.Utilities.dll",
            @"Addins\WorkSharingMonitor\WorksharingMonitor.dll",
            @"Autodesk.ADPSharedComponents.ADPCollector.dll",
            @"Autodesk.LoadAutodeskFamily.Utility.dll",
            @"Autodesk.Revit.CloudWorksharingAPI.Abstractions.dll",
            @"Autodesk.Revit.DB.SharpGLTFWrapper.dll",
            @"Autodesk.Revit.FCC.Abstractions.dll",
            @"Autodesk.Revit.GeneratedUi.Framework.dll",
            @"EnvironmentSwitcher.dll",
            @"EnvironmentSwitcherCLR.dll",
            @"Generator\Autodesk.Revit.GeneratedUi.Generator.Wpf.dll",
            @"ScenarioMicroApps.dll",
            @"WebUI.dll"
        ];

    /// <summary>
    /// This set is merged first, so its entries win any file-name clash with the other sets. A
    /// folder prefix such as "Sentiment\Sentiment.dll" still yields the key "sentiment.dll" and a
    /// path inside that subfolder.
    /// </summary>
    private static readonly ImmutableHashSet<string> RevitCoreAssemblies =
        [
            "AddInJournalClient.dll",
            "AddInJournalEngine.dll",
            "AddInJournaling.dll",
            "AddInLoader.dll",
            "AddInManager.dll",
            "AddInManagerUI.dll",
            "AnalysisAppsDBAPI.dll",
            "APIDBAPI.dll",
            "APIInterop.dll",
            "APIUIAPI.dll",
            "ArrayElemsDBAPI.dll",
            "AssemblyDBAPI.dll",
            "ATFRevitCoreAPI.dll",
            "Autodesk.Revit.CloudConfiguration.Abstractions.dll",
            "Autodesk.Revit.CloudWorksharing.DocumentManagement.Abstractions.dll",
            "Autodesk.Revit.CloudWorksharing.ModelData.Abstractions.dll",
            "Autodesk.Revit.CloudWorksharing.ModelEditingPermissions.Abstractions.dll",
            "Autodesk.Revit.CloudWorksharing.Shared.Abstractions.dll",
            "Autodesk.Revit.DB.Geolocation.Services.Abstractions.dll",
            "Autodesk.Revit.UI.Geolocation.Abstractions.dll",
            "BuildingSystemsDBAPI.dll",
            "BuildingSystemsUIAPI.dll",
            "C4RNET.dll",
            "CompositionServices.dll",
            "ConceptualEnergyAnalysisInterop.dll",
            "CurtainGridFamilyDBAPI.dll",
            "DBManagedServices.dll",
            "DesktopMFCAPI.dll",
            "DetailDBAPI.dll",
            "DetailUIAPI.dll",
            "DPartDBAPI.dll",
            "ElementGroupDBAPI.dll",
            "EnergyAnalysisDBAPI.dll",
            "EnergyAnalysisInterop.dll",
            "EssentialsDBAPI.dll",
            "EssentialsUIAPI.dll",
            "FamilyDBAPI.dll",
            "FeatureFlagsInterop.dll",
            "FormaUIAPI.dll",
            "GeolocationServicesDBAPI.dll",
            "GeomUtilAPI.dll",
            "GraphicsAPI.dll",
            "HostObjDBAPI.dll",
            "InfrastructureDBAPI.dll",
            "InterfaceAPI.dll",
            "InterfaceUtilAPI.dll",
            "IntfATFAPI.dll",
            "IntfIFCAPI.dll",
            "LegendComponentDBAPI.dll",
            "MassingDBAPI.dll",
            "MaterialDBAPI.dll",
            "NumberingDBAPI.dll",
            "NumberingUIAPI.dll",
            "PersistenceDBAPI.dll",
            "PointCloudAccessAPI.dll",
            "RebarDBAPI.dll",
            "RebarUIStartUpAPI.dll",
            "Revit.IFC.Common.dll",
            "Revit.IFC.Export.dll",
            "Revit.IFC.Import.Core.dll",
            "Revit.IFC.Import.dll",
            "RevitAddInUtility.dll",
            "RevitAPI.dll",
            "RevitAPIBrowserUtils.dll",
            "RevitAPIExtData.dll",
            "RevitAPIFoundation.dll",
            "RevitAPIIFC.dll",
            "RevitAPIMacros.dll",
            "RevitAPIMacrosInterop.dll",
            "RevitAPIMacrosInteropAPI.dll",
            "RevitAPISteel.dll",
            "RevitAPIUI.dll",
            "RevitAPIUIMacros.dll",
            "RevitAPIUIMacrosInterop.dll",
            "RevitAPIUIMacrosInteropAPI.dll",
            "RevitDBAPI.dll",
            "RevitDBCoreAPI.dll",
            "RevitMFCAPI.dll",
            "RevitNET.dll",
            "RevitUIAPI.dll",
            "RoomAreaPlanDBAPI.dll",
            "RSCloudClientInterop.dll",
            "RSCloudClientRevitService.dll",
            "RSEnterpriseClient.dll",
            "RSEnterpriseClientInterop.dll",
            "RSEnterpriseClientRevitService.dll",
            "SculptingDBAPI.dll",
            @"Sentiment\Sentiment.dll",
            "SiteDBAPI.dll",
            "SSONET.dll",
            "SSONETUI.dll",
            "StairRampDBAPI.dll",
            "StructuralAnalysisDBAPI.dll",
            "StructuralDBAPI.dll",
            "TextEngineAPI.dll",
            "UIFramework.dll",
            "UIFrameworkInterop.dll",
            "UIFrameworkRes.dll",
            "UIFrameworkServices.dll",
            "UtilityAPI.dll"
        ];

    /// <summary>
    /// Static field initializers run in textual order, so this field must stay below the three sets
    /// it reads. If it moved above them, the sets would still be null when it runs, and the null
    /// guard in the per-set builder would silently produce an empty map. Because it runs during
    /// type initialization, the root directory in effect at the first use of this class fixes every
    /// stored path.
    /// </summary>
    private static readonly ImmutableDictionary<string, string> CoreAssembliesMap =
        BuildCoreAssembliesMap().ToImmutableDictionary();

    /// <summary>
    /// Reports whether the name matches a key that survived map building. A core name whose file
    /// was missing at build time is absent from the map and returns false here. Keys include the
    /// ".dll" extension, so "RevitAPI" without it does not match.
    /// </summary>
    internal static bool IsCoreAssembly(string assemblyName)
    {
        // Null, empty or whitespace-only input is treated as "not core" rather than throwing.
        if (string.IsNullOrWhiteSpace(assemblyName))
            return false;

        // Unlike GetCoreAssemblyPath, no directory is stripped here, so the input is expected to
        // be a bare file name. For example, "  RevitAPI.DLL " becomes "revitapi.dll" and matches,
        // while "Sentiment\Sentiment.dll" stays unchanged and does not match the key
        // "sentiment.dll".
        string formatted = assemblyName.ToLower().Trim();
        // The stored keys are already lowercase, so lowercasing the input on this side is what
        // makes the lookup case-insensitive.
        return CoreAssembliesMap.ContainsKey(formatted);
    }
    /// <summary>
    /// Returns the absolute path resolved at build time for a core assembly, or null when the name
    /// is blank, unknown, or its file was missing when the map was built. Callers can pass a full
    /// or relative path because only the file name is used for the lookup.
    /// </summary>
    internal static string? GetCoreAssemblyPath(string assemblyName)
    {
        // Blank input maps to null, the same result as an unknown name, so callers only need one
        // null check.
        if (string.IsNullOrWhiteSpace(assemblyName))
            return null;

        // Normalize assembly name to use as a dictionary key
        string formatted = Path.GetFileName(assemblyName).ToLower().Trim();

        // For example, "D:\Other\RevitAPI.dll" is reduced to "revitapi.dll" before lookup. It
        // therefore returns the installation copy's path, not the path that was passed in.
        if (!CoreAssembliesMap.TryGetValue(formatted, out var path))
            return null;

        // The returned path is the combined and normalized path computed once during map building.
        // It is not re-checked for existence on each call.
        return path;
    }

    /// <summary>
    /// Merges the three sets into one mutable dictionary, which the field initializer then converts
    /// to an immutable map. The call order decides which entry keeps a file name that appears in
    /// more than one set.
    /// </summary>
    private static Dictionary<string, string> BuildCoreAssembliesMap()
    {
        // The case-insensitive comparer guards duplicate detection during building, even though
        // keys are also lowercased before insertion.
        Dictionary<string, string> coreAssembliesMap =
        new(StringComparer.OrdinalIgnoreCase);

        // Core assemblies go in first, so their paths take priority over the additions and shared
        // sets.
        BuildCoreAssembliesMap(RevitCoreAssemblies, coreAssembliesMap);
        // Additions are merged second. A file name already taken by a core entry is reported and
        // skipped.
        BuildCoreAssembliesMap(RevitAdditionsCoreAssemblies, coreAssembliesMap);
        // Shared assemblies are merged last and can only add file names not yet present.
        BuildCoreAssembliesMap(RevitCoreSharedAssemblies, coreAssembliesMap);

        // Entries whose files could not be found have already been left out, so the map may hold
        // fewer keys than the three sets list.
        return coreAssembliesMap;
    }
    /// <summary>
    /// Adds each usable entry of one set to the shared dictionary, keyed by lowercase file name and
    /// valued by its resolved absolute path. The dictionary is mutated in place and carries keys
    /// across the successive calls.
    /// </summary>
    private static void BuildCoreAssembliesMap(ImmutableHashSet<string>? coreAssemblies, Dictionary<string, string>? coreAssembliesMap)
    {
        // A null set happens when this runs before the set's own initializer has run; it is
        // treated as empty.
        if (coreAssemblies is null)
            return;

        coreAssembliesMap ??= new(StringComparer.OrdinalIgnoreCase);

        // Iteration order of an ImmutableHashSet is not the listed order. Which of two same-named
        // entries inside one set gets added first is therefore not tied to their position in the
        // list.
        foreach (string value in coreAssemblies)
        {
            // Blank entries are skipped without logging.
            if (string.IsNullOrWhiteSpace(value))
                continue;

            // Normalize assembly name to use as a dictionary key
            string key = Path.GetFileName(value).ToLower().Trim();

            // The duplicate check runs before the file is resolved, so only names already stored
            // with an existing file count as taken. If an earlier entry's file was missing, it was
            // never added, and a later same-named entry is still tried.
            if (coreAssembliesMap.ContainsKey(key))
            {
                // Logger may be null, in which case the duplicate is skipped without any report.
                AddInLoadContext.Logger?.ReportError(
                    $"Core assembly '{key}' is already registered. Skipping duplicate registration."
                );
                continue;
            }

            // Resolution also checks that the file exists. A missing file yields null and leaves
            // the name free for a later set.
            string? fullPath = ResolveCoreAssemblyFullPath(value);
            // Entries that cannot be located are left out of the map, so lookups for them report
            // "not core" and return no path.
            if (string.IsNullOrWhiteSpace(fullPath))
                continue;

            // The earlier ContainsKey check means this add succeeds for every key that reaches it.
            coreAssembliesMap.TryAdd(key, fullPath);
        }
    }
    /// <summary>
    /// Turns a listed entry into an absolute path under the installation root and returns it only
    /// if something exists there. Path.Combine throws on a null argument, so
    /// AddInLoadContext.RootDirectory must be set before this class is first used.
    /// </summary>
    private static string? ResolveCoreAssemblyFullPath(string dllPath)
    {
        // Assume the path may be relative; resolve it relative to the Revit installation root directory
        string fullPath = Path.GetFullPath(Path.Combine(AddInLoadContext.RootDirectory, dllPath));

        // For example, a root of "<root>" and "Addins\Keynote\KeynoteDBServer.dll" give
        // "<root>\Addins\Keynote\KeynoteDBServer.dll"; GetFullPath also collapses any "." or ".."
        // segments. Path.Exists is true for either a file or a directory at that path.
        if (!Path.Exists(fullPath))
        {
            // The missing-file report is emitted only when this regression flag is on. Otherwise a
            // missing entry is dropped silently.
            if (RegressionUtils.RunCoreAssemblyValidations)
            {
                // The message gives both the listed relative entry and the absolute path that was
                // checked, so the mismatch can be traced from the log alone.
                AddInLoadContext.Logger?.ReportError(
                    $"Please assign this error to the owner of '{dllPath}'. " +
                    $"The file {dllPath} is marked as a CoreAssembly and can't be found at the expected location: {fullPath}. " +
                    $"If the add-in is under development, consider marking its project files with <NotACoreAssembly>True</NotACoreAssembly>."
                );
            }

            // Null tells the caller to leave this entry out of the map.
            return null;
        }

        // The normalized absolute path is what GetCoreAssemblyPath later hands back for this file
        // name.
        return fullPath;
    }
}
