/// <summary>
/// Holds one member's settings as public fields. Six boolean properties each read or write a single
/// bit of Flags. The constructor passes the name to the base class and sets Capacity to 8.
/// </summary>
internal sealed class MemberDescriptor : MemberBase {
	/// <summary>
	/// Flags stores every Is… property below, so setting one of them changes only its own bit and
	/// keeps the rest.
	/// </summary>
	public MemberFlags Flags;

	public MemberArgument[] Arguments;

	public MemberAttribute[] Attributes;

	public int Capacity;

	public long Timestamp;

	public object State;

	public object Tag;

	public string Label;

	public bool IsReady;

	public bool IsLocked;

	public string Key;
	internal MemberOwner Owner;
	internal System.Reflection.MethodBase Method;

	public bool IsFrozen {
		// True only when every bit of the Frozen mask is set in Flags.
		get => (Flags & MemberFlags.Frozen) == MemberFlags.Frozen;
		set {
			if (value) {
				Flags |= MemberFlags.Frozen;
			} else {
				// ANDing with the complement of the mask clears just that bit.
				Flags &= ~MemberFlags.Frozen;
			}
		}
	}

	public bool IsSealed {
		get => (Flags & MemberFlags.Sealed) == MemberFlags.Sealed;
		set {
			if (value) {
				Flags |= MemberFlags.Sealed;
			} else {
				Flags &= ~MemberFlags.Sealed;
			}
		}
	}

	public bool IsHidden {
		get => (Flags & MemberFlags.Hidden) == MemberFlags.Hidden;
		set {
			if (value) {
				Flags |= MemberFlags.Hidden;
			} else {
				Flags &= ~MemberFlags.Hidden;
			}
		}
	}

	public bool IsDeleted {
		get => (Flags & MemberFlags.Deleted) == MemberFlags.Deleted;
		set {
			if (value) {
				Flags |= MemberFlags.Deleted;
			} else {
				Flags &= ~MemberFlags.Deleted;
			}
		}
	}

	public bool IsReadOnly {
		get => (Flags & MemberFlags.ReadOnly) == MemberFlags.ReadOnly;
		set {
			if (value) {
				Flags |= MemberFlags.ReadOnly;
			} else {
				Flags &= ~MemberFlags.ReadOnly;
			}
		}
	}

	public bool IsVirtual {
		get => (Flags & MemberFlags.Virtual) == MemberFlags.Virtual;
		set {
			if (value) {
				Flags |= MemberFlags.Virtual;
			} else {
				Flags &= ~MemberFlags.Virtual;
			}
		}
	}

	public MemberDescriptor(string name) : base(name) {
		// All other fields keep their defaults: null, false or 0.
		Capacity = 8;
	}
}
