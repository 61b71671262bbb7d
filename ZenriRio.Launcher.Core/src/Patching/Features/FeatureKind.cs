/*
 * Two-valued tag, Data or Code, used to classify patching features.
 */
namespace ZenriRio.Launcher.Core.Patching.Features;

public enum FeatureKind { Data, Code }
