using BackFlip;
using MelonLoader;

[assembly: MelonInfo(typeof(FlipMod), "BackFlip", "1.0", "BackFlip")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BoneLab.Tests")]
