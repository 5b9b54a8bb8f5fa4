/*
 * Declares plain enums for commands, cell error values, activation status and the kind of value a
 * function argument takes.
 */
using System;

namespace CaldaRen.Code
{
	public enum Command
	{
		Unknown,
		Explore,
		Settings,
		GoBack,
		About,
		Activate,
		Help
	}

	public enum CVErr
	{
		None,
		ErrDiv0,
		ErrNA,
		ErrName,
		ErrNull,
		ErrNum,
		ErrRef,
		ErrValue
	}

	public enum EActivationStatus
	{
		NotActivated,
		Activated,
		BadInstallation
	}

	public enum FunctionArgumentType
	{
		SingleValue,
		Array,
		CanBeArray,
		Inherited
	}
}
