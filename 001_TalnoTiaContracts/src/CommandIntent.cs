using System.Text.Json.Serialization;

namespace TalnoTia.Contracts;

/// <summary>
/// Each subtype is registered without a type discriminator, so serializing as CommandIntent writes
/// subtype properties but no tag to deserialize by.
/// </summary>
[JsonDerivedType(typeof(StartCycleIntent))]
[JsonDerivedType(typeof(PauseCycleIntent))]
[JsonDerivedType(typeof(StopCycleIntent))]
[JsonDerivedType(typeof(SetLoadIntent))]
[JsonDerivedType(typeof(SetTargetIntent))]
[JsonDerivedType(typeof(SetStageTargetIntent))]
[JsonDerivedType(typeof(SubdivisionTestIntent))]
[JsonDerivedType(typeof(ManualIntent))]
[JsonDerivedType(typeof(AutoIntent))]
[JsonDerivedType(typeof(GlsIntent))]
[JsonDerivedType(typeof(RampExitIntent))]
[JsonDerivedType(typeof(GrantControlIntent))]
[JsonDerivedType(typeof(ResetIntent))]
[JsonDerivedType(typeof(InhibitStepIntent))]
[JsonDerivedType(typeof(RestoreStepIntent))]
public abstract record CommandIntent(string CommandId);
