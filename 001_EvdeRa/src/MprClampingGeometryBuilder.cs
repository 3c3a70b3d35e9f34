/*
 * Projects one clamping console's holders into oriented display blocks, recording warnings instead
 * of throwing. Project first checks activation and holder count, then checks the coordinate system
 * and the shared X once. Each of the first n slots then combines that X with its own Y and angle
 * into an origin, a block and a per-slot state. Slot warnings are also copied into the console's
 * list, and the console state is chosen from all warnings and clamp states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;
using System.Threading;
using EvdeRa.Collision;
namespace EvdeRa
{
    internal static class MprClampingGeometryBuilder
    {
        private const double DisplayLength=115;
        private const double DisplayWidth=160;
        private const double DisplayHeight=100;
        internal static MprClampingConsoleGeometry Project(MprClampingConsole source,CancellationToken token)
        {
            var issues=new List<MprDiagnostic>();
            var clamps=new List<MprClampGeometry>();
            // Result wraps the same lists, so clamps and issues added later still appear in it;
            // early returns give an empty clamp list.
            MprClampingConsoleGeometry Result(MprProjectionState state)=>new MprClampingConsoleGeometry(source,state,clamps.AsReadOnly(),issues.AsReadOnly());
            if(source.Activation==MprActivationState.Inactive)return Result(MprProjectionState.Inactive);
            if(source.Activation!=MprActivationState.Active){issues.Add(Issue(source,"ACTIVATION_UNAVAILABLE","托架条件无法求值。"));return Result(MprProjectionState.Unavailable);}
            // Take(n) later accepts fewer slots than n without complaint.
            if(!source.Count.TryGetValue(out var n)||n<0||n>8){issues.Add(Issue(source,"COUNT_INVALID","托架 AN 必须为 0 到 8 的整数。",source.Count));return Result(MprProjectionState.Unavailable);}
            // Passes only if KO is absent or normalizes to "00", and no document coordinate system
            // has id "00".
            var coordinateOk=(!source.CoordinateSystem.IsPresent||(source.CoordinateSystem.TryGetValue(out var coordinate)&&coordinate.NormalizedValue=="00"))&&!source.Document.CoordinateSystems.Any(item=>item.Id.TryGetValue(out var id)&&id.NormalizedValue=="00");
            if(!coordinateOk)issues.Add(Issue(source,"COORDINATE_UNSUPPORTED","装夹示意仅支持默认坐标 KO=00；保留源坐标。",source.CoordinateSystem));
            var positionOk=source.X.TryGetValue(out var x)&&double.IsFinite(x);
            if(!positionOk)issues.Add(Issue(source,"POSITION_UNAVAILABLE","托架 XA 无法求值。",source.X));
            foreach(var slot in source.Slots.Take(n)){
                token.ThrowIfCancellationRequested();
                var slotIssues=new List<MprDiagnostic>();
                // Origin z is always 0; any failed check leaves origin null.
                Point3? origin=coordinateOk&&positionOk&&slot.Y.TryGetValue(out var y)&&double.IsFinite(y)?new Point3(x,y,0):null;
                // Display stays null unless both origin and angle are valid. For example, angle
                // 450 gives 450%360=90, so the length axis is (0,1,0), the width axis is (-1,0,0)
                // and the height points down.
                RoundedRectanglePrism? display=null;
                if(origin is null)slotIssues.Add(Issue(source,"POSITION_UNAVAILABLE",$"夹具 {slot.Index} 的位置或坐标系不可用。",slot.Y));
                else if(!slot.Angle.TryGetValue(out var angle)||!double.IsFinite(angle))slotIssues.Add(Issue(source,"ANGLE_UNAVAILABLE",$"夹具 {slot.Index} 的支座角度无法求值。",slot.Angle));
                else{var radians=angle%360*PI/180;display=new RoundedRectanglePrism(origin.GetValueOrDefault(),new Vector3(Cos(radians),Sin(radians),0),new Vector3(-Sin(radians),Cos(radians),0),new Vector3(0,0,-1),DisplayLength,DisplayWidth,DisplayHeight,0);}
                // A vacuum warning does not lower the clamp's state.
                if(!slot.Vacuum.TryGetValue(out var _))slotIssues.Add(Issue(source,"VACUUM_UNAVAILABLE",$"夹具 {slot.Index} 的真空状态无法求值。",slot.Vacuum));
                // State is Unavailable without an origin, Partial with an origin but
                // no block, otherwise Complete.
                clamps.Add(new MprClampGeometry(new MprFeatureInstanceId(source.Id,slot.Index-1),slot,origin,display,origin is null?MprProjectionState.Unavailable:display is null?MprProjectionState.Partial:MprProjectionState.Complete,slotIssues.AsReadOnly()));
                issues.AddRange(slotIssues);
            }
            // For example, with two clamps where one angle fails: issues exist and one clamp is
            // Complete, so the console is Partial.
            return Result(issues.Count==0?MprProjectionState.Complete:clamps.Any(item=>item.State==MprProjectionState.Complete)?MprProjectionState.Partial:MprProjectionState.Unavailable);
        }
        /// <summary>
        /// Prefers the field's selected occurrence source, falling back to the console's own
        /// source.
        /// </summary>
        private static MprDiagnostic Issue(MprClampingConsole source,string code,string message,MprField? field=null)=>new MprDiagnostic("MPR_CLAMPING_"+code,MprDiagnosticSeverity.Warning,MprDiagnosticStage.Geometry,message,field?.SelectedOccurrence?.ValueSource??source.Source.Source,source.Source.Id,field?.Definition?.Id);
    }
}
