/*
 * Two enums whose zero, default values are WhenTapped and StartupTask.
 */
namespace PelleRix.Win.Core.Model;

public enum MuteMode { WhenTapped, Always, Never }

public enum LoginMechanism { StartupTask, RunKey }
