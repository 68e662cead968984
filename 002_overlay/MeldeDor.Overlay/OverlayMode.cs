/*
 * Two overlay modes, Game and Ui, declared as a plain enum.
 */
namespace MeldeDor.Overlay;

public enum OverlayMode { Game, Ui }
