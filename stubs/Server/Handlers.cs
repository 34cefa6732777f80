// Stand-in for the app's backend server: one handler per command the app sends, working on the Store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Datatier;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvsaLio.Server
{
    public class Handlers
    {
        const string InTransitStatusId = "5f0c3a2e-7d1b-4c9a-9e52-1b7c2d4e6f80";
        static readonly long MaxClockSkewMilliseconds = Utils.TimePartsToMilliseconds(minute: 5);

        static readonly Dictionary<string, Type> _requestTypes = typeof(Request).Assembly.GetTypes()
            .Where(t => typeof(Request).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null && t != typeof(FormRequest))
            .Select(t => (Request)Activator.CreateInstance(t))
            .Where(r => r.command != null)
            .ToDictionary(r => r.command, r => r.GetType());

        readonly Store _store;

        public Handlers(Store store)
        {
            _store = store;
        }

        public async Task<string> Handle(HttpRequest http)
        {
            string json;
            byte[] file = null;
            if (http.ContentType?.StartsWith("multipart/") == true)
            {
                var form = await http.ReadFormAsync();
                json = form["json"];
                var formFile = form.Files.FirstOrDefault();
                if (formFile != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        await formFile.CopyToAsync(stream);
                        file = stream.ToArray();
                    }
                }
            }
            else
            {
                using (var reader = new StreamReader(http.Body))
                    json = await reader.ReadToEndAsync();
            }

            var command = (string)JObject.Parse(json)["command"] ?? "";
            Response response;
            lock (_store)
            {
                if (!_requestTypes.TryGetValue(command, out var type))
                    response = new Response { ok = false, message = $"Unknown command \"{command}\"" };
                else
                    response = Dispatch((Request)JsonConvert.DeserializeObject(json, type), file);
                _store.Commands.Add(command);
            }

            Console.WriteLine($"server: {command} {(response.ok ? "ok" : "failed: " + response.message)}");
            return JsonConvert.SerializeObject(response);
        }

        Response Dispatch(Request request, byte[] file)
        {
            switch (request)
            {
                case SignInRunnerUserRequest req:
                    return SignIn(req);
                case GetSystemSettingsRequest _:
                    return new GetSystemSettingsResponse { systemSettings = _store.systemSettings };
            }

            if (request.sessionToken == null || !_store.Sessions.TryGetValue(request.sessionToken, out var user))
                return Failed((Response)Activator.CreateInstance(request.ResponseType), "Invalid session");

            switch (request)
            {
                case GetSiteReferencesForShippingCompaniesRequest req:
                    return new GetSiteReferencesForShippingCompaniesResponse
                    {
                        siteReferences = _store.sites.Where(s => s.shippingCompanyIDs.Concat(s.hubShippingCompanyIDs).Concat(s.yardShippingCompanyIDs).Intersect(req.shippingCompanyIDs).Any()).ToList()
                    };
                case GetRunnerIncidentReasonReferencesRequest _:
                    return new GetRunnerIncidentReasonReferencesResponse { references = _store.incidentReasons };
                case GetRunnerRouteReferencesRequest _:
                    return new GetRunnerRouteReferencesResponse { references = _store.routes.Select(RouteReference).ToList() };
                case GetRunnerRouteMapReferencesRequest _:
                    return new GetRunnerRouteMapReferencesResponse { references = _store.routeMaps };
                case GetRunnerRouteReferencesThatTouchSiteRequest req:
                    return new GetRunnerRouteReferencesThatTouchSiteResponse
                    {
                        references = _store.routes.Where(r => r.runnerRouteStops.Any(s => s.site_id == req.site_id)).Select(RouteReference).ToList()
                    };
                case GetRunnerRouteReferencesByShippingCompanyIDsRequest req:
                    return new GetRunnerRouteReferencesByShippingCompanyIDsResponse
                    {
                        references = _store.routes.Where(r => r.shippingCompanyIDs.Intersect(req.shippingCompanyIDs).Any()).Select(RouteReference).ToList()
                    };
                case GetRunnerRouteStopsByRunnerRouteIDRequest req:
                    {
                        var route = _store.routes.Find(r => r._id == req.runnerRoute_id);
                        return route == null
                            ? Failed(new GetRunnerRouteStopsByRunnerRouteIDResponse(), "Route not found")
                            : new GetRunnerRouteStopsByRunnerRouteIDResponse { runnerRouteStops = route.runnerRouteStops.OrderBy(s => s.sortOrder).ToList() };
                    }
                case UpdateRunnerRouteCurrentDriverFieldsRequest req:
                    return UpdateCurrentDriverFields(req);
                case GetRunnerRouteCurrentValuesForRunnerUserRequest _:
                    return CurrentValues(user);
                case GetPendingRunnerShipmentHeadersRequest req:
                    return new GetPendingRunnerShipmentHeadersResponse
                    {
                        runnerShipmentHeaders = _store.shipments
                            .Select(s => (shipment: s, stop: s.stops.Find(t => t.runnerRoute_id == req.runnerRoute_id && t.site_id == req.site_id && t.action == req.action)))
                            .Where(p => p.stop != null && IsPending(p.shipment, p.stop))
                            .Select(p => Header(p.shipment, p.stop))
                            .ToList()
                    };
                case GetFuturePendingRunnerShipmentsRequest req:
                    return FuturePending(req);
                case SearchRunnerShipmentsMobileRequest req:
                    return new SearchRunnerShipmentsMobileResponse
                    {
                        runnerShipmentHeaders = _store.shipments
                            .Where(s => s.trackingNumber.Contains(req.parameters?.partialTrackingNumber ?? ""))
                            .Select(s => Header(s, s.stops.OrderBy(t => t.sortOrder).FirstOrDefault(t => !t.IsDone) ?? s.stops.OrderBy(t => t.sortOrder).LastOrDefault()))
                            .ToList()
                    };
                case GetRunnerShipmentByTrackingNumberRequest req:
                    return new GetRunnerShipmentByTrackingNumberResponse { runnerShipment = _store.Shipment(req.trackingNumber) };
                case SubmitRunnerShipmentScanRequest req:
                    return SubmitScan(req);
                case UpsertRunnerShipmentStopVisitRequest req:
                    return UpsertVisit(req.runnerShipmentStopVisit);
                case UpsertRunnerShipmentStopVisitsRequest req:
                    return new UpsertRunnerShipmentStopVisitsResponse { successfulUpsertCount = req.runnerShipmentStopVisits.Count(v => UpsertVisit(v).ok), isRunning = false };
                case PerformEZTransferItemRequest req:
                    return EZTransfer(req);
                case LoadFromPreloadsRequest req:
                    return LoadFromPreloads(req);
                case DepartSiteRequest req:
                    return DepartSite(req);
                case UploadRunnerShipmentStopVisitPhotoRequest req:
                    {
                        var visit = _store.Visit(req.runnerShipmentStopVisit_id);
                        if (visit == null || file == null)
                            return Failed(new UploadRunnerShipmentStopVisitPhotoResponse(), "Stop visit or photo not found");
                        return new UploadRunnerShipmentStopVisitPhotoResponse { file_id = StoreFile(file, visit.photoFile_ids) };
                    }
                case UploadRunnerShipmentIncidentPhotoRequest req:
                    {
                        var incident = _store.Incidents.Find(i => i._id == req.runnerShipmentIncident_id);
                        if (incident == null || file == null)
                            return Failed(new UploadRunnerShipmentIncidentPhotoResponse(), "Incident or photo not found");
                        return new UploadRunnerShipmentIncidentPhotoResponse { file_id = StoreFile(file, incident.photoFile_ids) };
                    }
                case DeleteRunnerShipmentStopVisitPhotosRequest req:
                    {
                        var visit = _store.Visit(req.runnerShipmentStopVisit_id);
                        if (visit == null)
                            return Failed(new DeleteRunnerShipmentStopVisitPhotosResponse(), "Stop visit not found");
                        visit.photoFile_ids.RemoveAll(req.photoFile_ids.Contains);
                        return new DeleteRunnerShipmentStopVisitPhotosResponse { runnerShipment = _store.shipments.Find(s => s.visits.Contains(visit)) };
                    }
                case SubmitRunnerShipmentIncidentRequest req:
                    req.runnerShipmentIncident._id = Guid.NewGuid().ToString();
                    req.runnerShipmentIncident.serverTimestamp = Utils.NowMilliseconds();
                    _store.Incidents.Add(req.runnerShipmentIncident);
                    return new SubmitRunnerShipmentIncidentResponse { runnerShipmentIncident = req.runnerShipmentIncident };
                case SubmitRunnerTrackPointsRequest req:
                    foreach (var point in req.runnerTrackPoints)
                    {
                        point._id = Guid.NewGuid().ToString();
                        point.runnerRoute_id = req.runnerRoute_id;
                        point.runnerUser_id = user._id;
                        point.serverTimestamp = Utils.NowMilliseconds();
                        _store.TrackPoints.Add(point);
                    }
                    return new SubmitRunnerTrackPointsResponse();
                case SubmitMobileErrorsRequest req:
                    foreach (var error in req.mobileErrors)
                    {
                        error._id = Guid.NewGuid().ToString();
                        error.serverReceivedTimestamp = Utils.NowMilliseconds();
                        _store.MobileErrors.Add(error);
                    }
                    return new SubmitMobileErrorsResponse();
            }

            return Failed((Response)Activator.CreateInstance(request.ResponseType), $"Command \"{request.command}\" is not handled");
        }

        static T Failed<T>(T response, string message, ushort code = ErrorCode.unknownError) where T : Response
        {
            response.ok = false;
            response.message = message;
            response.code = code;
            return response;
        }

        Response SignIn(SignInRunnerUserRequest req)
        {
            var user = _store.users.Find(u => u.userName == req.userName && u.password == req.password);
            if (user == null)
                return Failed(new SignInRunnerUserResponse(), "Invalid user name or password.");
            if (Math.Abs(req.clientTimestamp - Utils.NowMilliseconds()) > MaxClockSkewMilliseconds)
                return Failed(new SignInRunnerUserResponse(), "Your device's clock is more than 5 minutes off the server's.", ErrorCode.clientTimestampOutOfSync);

            var sessionToken = Guid.NewGuid().ToString();
            _store.Sessions[sessionToken] = user;
            return new SignInRunnerUserResponse
            {
                sessionToken = sessionToken,
                runnerUserClient = Copy<RunnerUser_client>(user),
                localeCode = _store.sites.Find(s => s._id == user.site_id)?.localeCode ?? Locales.LocaleCode.Us,
            };
        }

        static T Copy<T>(object source) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));

        static RunnerRouteReference RouteReference(RunnerRoute route) => new RunnerRouteReference
        {
            _id = route._id,
            name = route.name,
            runnerRouteMap_id = route.runnerRouteMap_id,
            shippingCompanyIDs = route.shippingCompanyIDs,
        };

        Response UpdateCurrentDriverFields(UpdateRunnerRouteCurrentDriverFieldsRequest req)
        {
            var route = _store.routes.Find(r => r._id == req.runnerRoute_id);
            if (route == null)
                return Failed(new UpdateRunnerRouteCurrentDriverFieldsResponse(), "Route not found");
            route.currentRunnerUser_id = req.currentRunnerUser_id ?? Constants.nullID;
            route.currentRunnerStopDriverAction = req.currentRunnerStopDriverAction ?? "none";
            route.currentRunnerRouteStop_id = req.currentRunnerRouteStop_id ?? Constants.nullID;
            return new UpdateRunnerRouteCurrentDriverFieldsResponse();
        }

        Response CurrentValues(StoredUser user)
        {
            var route = _store.routes.Find(r => r.currentRunnerUser_id == user._id);
            var stop = route?.runnerRouteStops.Find(s => s._id == route.currentRunnerRouteStop_id);
            return new GetRunnerRouteCurrentValuesForRunnerUserResponse
            {
                currentRunnerRoute_id = route?._id ?? Constants.nullID,
                currentRunnerRouteStop_id = stop?._id ?? Constants.nullID,
                currentRunnerRouteName = route?.name ?? "",
                currentRunnerRouteSiteName = stop?.siteName ?? "",
                currentRunnerStopDriverAction = route?.currentRunnerStopDriverAction ?? "none",
            };
        }

        /// <summary>
        /// The shipment as seen from one of its stops: that stop's state, its current visit, the counts
        /// over all stops, and the EZTransfer load when the next stop loads it at the same site on
        /// another route.
        /// </summary>
        RunnerShipmentHeader Header(StoredShipment shipment, RunnerShipmentStop stop)
        {
            var header = Copy<RunnerShipmentHeader>(shipment);
            header.isDelivered = shipment.deliveredTimestamp != Constants.nullTimestamp;
            header.damageCount = shipment.stops.Count(s => s.isDamaged);
            header.missingCount = shipment.stops.Count(s => s.IsMissing);
            header.overloadCount = shipment.stops.Count(s => s.IsOverload);
            if (stop == null)
                return header;

            header.pendingRunnerShipmentStop_id = stop._id;
            header.pendingRunnerShipmentStopStatus = stop.status;
            header.pendingRunnerShipmentStopIsDamaged = stop.isDamaged;
            header.pendingRunnerShipmentStopDayNumber = stop.dayNumber;
            header.currentRunnerShipmentStopVisit = shipment.visits.Find(v => v.isCurrent && v.runnerShipmentStop_id == stop._id);

            var next = shipment.stops.Find(s => s.sortOrder == stop.sortOrder + 1);
            if (stop.action == "unload" && next != null && next.action == "load" && next.site_id == stop.site_id && next.runnerRoute_id != stop.runnerRoute_id && !next.IsDone)
            {
                header.runnerShipmentStopForEzTransferLoad_id = next._id;
                header.runnerShipmentStopForEzTransferLoadRouteName = _store.routes.Find(r => r._id == next.runnerRoute_id)?.name ?? "";
            }
            return header;
        }

        /// <summary>
        /// A stop is pending where it has a current visit (scanned here already), or is not done while
        /// the shipment has reached it (its previous stop is done). Stops done without a visit are past
        /// and shipments still on their way are not listed; a scan looks those up.
        /// </summary>
        static bool IsPending(StoredShipment shipment, RunnerShipmentStop stop)
        {
            if (shipment.visits.Any(v => v.isCurrent && v.runnerShipmentStop_id == stop._id))
                return true;
            var previous = shipment.stops.Find(s => s.sortOrder == stop.sortOrder - 1);
            return !stop.IsDone && (previous == null || previous.IsDone);
        }

        Response FuturePending(GetFuturePendingRunnerShipmentsRequest req)
        {
            var route = _store.routes.Find(r => r._id == req.runnerRoute_id);
            var start = route?.runnerRouteStops.Find(s => s._id == req.startingRunnerRouteStop_id);
            if (start == null)
                return Failed(new GetFuturePendingRunnerShipmentsResponse(), "Route stop not found");

            var headers = new List<RunnerShipmentHeader>();
            foreach (var routeStop in route.runnerRouteStops.Where(s => s.sortOrder >= start.sortOrder).OrderBy(s => s.sortOrder))
            {
                foreach (var shipment in _store.shipments)
                {
                    var stop = shipment.stops.Find(s => s.runnerRoute_id == route._id && s.site_id == routeStop.site_id && s.action == req.action && !s.IsDone);
                    if (stop == null || (!req.includeInTransit && shipment.status_id == InTransitStatusId))
                        continue;
                    var header = Header(shipment, stop);
                    header.futureRunnerRouteStop_id = routeStop._id;
                    headers.Add(header);
                }
            }
            return new GetFuturePendingRunnerShipmentsResponse { runnerShipmentHeaders = headers };
        }

        Response SubmitScan(SubmitRunnerShipmentScanRequest req)
        {
            var now = Utils.NowMilliseconds();
            req.runnerShipmentScan._id = Guid.NewGuid().ToString();
            req.runnerShipmentScan.serverTimestamp = now;
            _store.Scans.Add(req.runnerShipmentScan);

            var shipment = _store.Shipment(req.runnerShipmentScan.trackingNumber);
            shipment?.scanHistory.Add(new RunnerShipmentScanHistoryEntry { _id = req.runnerShipmentScan._id, runnerShipment_id = shipment._id, scanTimestamp = now });
            return new SubmitRunnerShipmentScanResponse();
        }

        /// <summary>
        /// Inserts the visit (a new id for nullID) or updates it, keeping its stored photos (photos
        /// change through their own commands); it becomes its stop's only current visit and, unless it
        /// holds notes only, sets the stop's status, damage and timestamps.
        /// </summary>
        UpsertRunnerShipmentStopVisitResponse UpsertVisit(RunnerShipmentStopVisit visit)
        {
            var shipment = _store.shipments.Find(s => s._id == visit.runnerShipment_id);
            var stop = shipment?.stops.Find(s => s._id == visit.runnerShipmentStop_id);
            if (stop == null)
                return Failed(new UpsertRunnerShipmentStopVisitResponse(), "Shipment stop not found");

            var existing = shipment.visits.Find(v => v._id == visit._id);
            if (Maindefs.isIDNull(visit._id) || existing == null)
                visit._id = Guid.NewGuid().ToString();
            else
            {
                visit.photoFile_ids = existing.photoFile_ids;
                shipment.visits.Remove(existing);
            }

            foreach (var other in shipment.visits.Where(v => v.runnerShipmentStop_id == stop._id))
                other.isCurrent = false;
            visit.isCurrent = true;
            shipment.visits.Add(visit);

            if (!visit.isNotesOnly)
            {
                stop.status = visit.status;
                stop.isDamaged = visit.isDamaged;
                stop.actualTimestamp = visit.actualTimestamp;
                stop.manualTimestamp = visit.manualTimestamp;
            }
            return new UpsertRunnerShipmentStopVisitResponse { runnerShipment = shipment, runnerShipmentStopVisit = visit };
        }

        Response EZTransfer(PerformEZTransferItemRequest req)
        {
            var response = new PerformEZTransferItemResponse();
            foreach (var item in req.performEZTransferItems)
            {
                var shipment = _store.shipments.Find(s => s._id == item.runnerShipment_id);
                var from = shipment?.stops.Find(s => s._id == item.fromRunnerShipmentStop_id);
                var to = shipment?.stops.Find(s => s._id == item.toRunnerShipmentStop_id);
                if (from == null || to == null)
                    continue;
                from.status = to.status = RunnerShipmentStopStatus.completedEZTransfer;
                from.actualTimestamp = to.actualTimestamp = Utils.NowMilliseconds();
                response.successfullyTransferredRunnerShipment_ids.Add(shipment._id);
            }
            return response;
        }

        Response LoadFromPreloads(LoadFromPreloadsRequest req)
        {
            foreach (var stopId in req.runnerShipmentStop_ids)
            {
                var shipment = _store.shipments.Find(s => s.stops.Any(t => t._id == stopId));
                var visit = shipment?.visits.Find(v => v.isCurrent && v.runnerShipmentStop_id == stopId && v.isPreload);
                if (visit == null)
                    continue;
                visit.isPreload = false;
                visit.status = RunnerShipmentStopStatus.completedScanMobile;
                shipment.stops.Find(t => t._id == stopId).status = visit.status;
            }
            return new LoadFromPreloadsResponse();
        }

        Response DepartSite(DepartSiteRequest req)
        {
            var routeStop = _store.routes.Find(r => r._id == req.runnerRoute_id)?.runnerRouteStops.Find(s => s.site_id == req.site_id);
            if (routeStop == null)
                return Failed(new DepartSiteResponse(), "Route stop not found");

            routeStop.departTimestamp = Utils.NowMilliseconds();
            foreach (var shipment in _store.shipments.Where(s => s.stops.Any(t => t.runnerRoute_id == req.runnerRoute_id && t.site_id == req.site_id && t.action == "load" && t.IsDone)))
                shipment.status_id = InTransitStatusId;
            return new DepartSiteResponse();
        }

        string StoreFile(byte[] bytes, List<string> photoFileIds)
        {
            var id = Guid.NewGuid().ToString();
            _store.Files[id] = bytes;
            photoFileIds.Add(id);
            return id;
        }
    }
}
