/*
 * Defines four style variants a button can take, numbered from zero.
 */
namespace SeldaFen.App.Controls;

public enum MobileButtonStyle { Filled, Tonal, Outlined, Text }
