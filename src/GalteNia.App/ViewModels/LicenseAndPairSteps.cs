/*
 * Licence method choices, licence screen steps, and pairing stages.
 */
namespace GalteNia.App.ViewModels;

public enum LicenseMethod { Key, File, Trial }

public enum LicenseStep { Activate, Success, Failed, Offline, Plans }

public enum PairStage { Waiting, Pairing, Connecting, Connected, Failed }
