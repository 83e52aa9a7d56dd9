/*
 * Relay roles and directions are numbered from zero in declaration order.
 */
namespace DalroVel.Automation;

public enum RelayDeviceRole { Sender, Receiver }
public enum RelayDirection { Up, Right, Down, Left }
public enum RelayChannel { Red, Orange }
