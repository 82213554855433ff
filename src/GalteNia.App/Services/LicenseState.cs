/*
 * Where the app's licence stands: none, trial, expired trial, or licensed.
 */
namespace GalteNia.App.Services;

public enum LicenseState { Unlicensed, Trial, TrialExpired, Licensed }
