/*
 * Enums describing a setting's value kind, when changes apply, and which registry hive it is read
 * from.
 */
namespace LorvaLin.Drive.Policy;

public enum SettingKind { Toggle, Number, Text, Choice }
public enum SettingEffect { Immediate, RemountAll, Restart }
public enum SettingsHive { LocalMachine, CurrentUser }
