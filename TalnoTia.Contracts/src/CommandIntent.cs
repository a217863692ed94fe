using System.Text.Json.Serialization;

namespace TalnoTia.Contracts;

/// <summary>
/// Each subtype is registered with a "$type" discriminator, so serializing as CommandIntent writes
/// the tag first and deserializing reads the subtype back by it.
/// </summary>
[JsonDerivedType(typeof(SetMasterIntent), "setMaster")]
[JsonDerivedType(typeof(SetModeIntent), "setMode")]
[JsonDerivedType(typeof(SetLoadIntent), "setLoad")]
[JsonDerivedType(typeof(ApplyStepsIntent), "applySteps")]
[JsonDerivedType(typeof(StartCycleIntent), "startCycle")]
[JsonDerivedType(typeof(PauseCycleIntent), "pauseCycle")]
[JsonDerivedType(typeof(ResumeCycleIntent), "resumeCycle")]
[JsonDerivedType(typeof(StopCycleIntent), "stopCycle")]
[JsonDerivedType(typeof(ShedAllLoadIntent), "shedAllLoad")]
[JsonDerivedType(typeof(RequestControlIntent), "requestControl")]
[JsonDerivedType(typeof(GrantControlIntent), "grantControl")]
public abstract record CommandIntent(string CommandId);
