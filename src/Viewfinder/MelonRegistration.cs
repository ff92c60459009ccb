using MelonLoader;

[assembly: MelonInfo(typeof(Viewfinder.Mod), "Viewfinder", "1.0.0", "Viewfinder")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
