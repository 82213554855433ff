/*
 * Which stage the update toast shows, from hidden to ready or problem.
 */
namespace GalteNia.App.Services;

public enum UpdateToastState { Hidden, Offer, Downloading, Ready, Problem }
