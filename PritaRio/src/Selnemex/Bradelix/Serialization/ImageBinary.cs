/*
 * Represents an image held as binary data by extending Binary with optional frame, layer and
 * channel indices. Clone uses the protected copy constructor to copy the base state and all three
 * indices. Equality, hashing and text output each defer to Binary first and then fold in the three
 * indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Selnemex.Bradelix.Serialization {
  /*
   * Representation of an image with binary data
   */
  [Serializable()]
  internal sealed class ImageBinary : Binary, IEquatable<ImageBinary>
  {
    /// <summary>
    /// Null means unset; two nulls compare equal, and a null prints as empty text.
    /// </summary>
    private int? frameIndex = null;
    private int? layerIndex = null;
    private int? channelIndex = null;

    protected ImageBinary(ImageBinary img) : base(img)
    {
      frameIndex = img.frameIndex;
      layerIndex = img.layerIndex;
      channelIndex = img.channelIndex;
    }

    #region Constructor
    // Define the default constructor for this class
    public ImageBinary() 
    {
    }

    #endregion Constructor

    protected override Type ComparedType => typeof(ImageBinary);

    #region Getters

    public int? GetFrameIndex() => frameIndex;
    
    public void SetFrameIndex(int? input) => frameIndex = input;

    public int? GetLayerIndex() => layerIndex;

    public void SetLayerIndex(int? input) => layerIndex = input;

    public int? GetChannelIndex() => channelIndex;

    public void SetChannelIndex(int? input) => channelIndex = input;

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder("{");
      sb.Append(" Image: {");
      if (AppendFields(sb)) sb.Append(' ');
      sb.Append('}');
      return sb.ToString();
    }

    /// <summary>
    /// Adds a comma only when the base reports it wrote something. It always returns true, so
    /// ToString always adds the closing space.
    /// </summary>
    protected override bool AppendFields(StringBuilder sb)
    {
      if (base.AppendFields(sb)) sb.Append(", ");
      sb.Append("image size: [")
        .Append(GetFrameIndex().ToString())
        .Append("]x[")
        .Append(GetLayerIndex().ToString())
        .Append("]x[")
        .Append(GetChannelIndex().ToString());
      return true;
    }

    #endregion Getters

    #region Equality

    public static bool operator !=(ImageBinary lhs, ImageBinary rhs) => !(lhs == rhs);
    /// <summary>
    /// Checking references first makes two nulls equal and keeps a null left side from calling
    /// Equals.
    /// </summary>
    public static bool operator ==(ImageBinary lhs, ImageBinary rhs) => ReferenceEquals(lhs, rhs) || (lhs is not null && lhs.Equals((object?)rhs));

    /// <summary>
    /// Each index in turn multiplies the running hash by the constant and adds its own hash,
    /// covering the same fields Equals checks.
    /// </summary>
    public override int GetHashCode() => (((base.GetHashCode() * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(frameIndex)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(layerIndex)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(channelIndex));

    public override bool Equals(object? obj) => Equals(obj as ImageBinary);
    /// <summary>
    /// Goes through Equals(object), whose as-cast turns any non-ImageBinary into null.
    /// </summary>
    public sealed override bool Equals(Binary? other) => ((object)this).Equals((object?)other);

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the same reference matches at once; otherwise base
    /// data and every index must agree.
    /// </summary>
    public bool Equals(ImageBinary? other) => ReferenceEquals(this, other) || base.Equals(other) 
      && EqualityComparer<int?>.Default.Equals(frameIndex, other.frameIndex) 
      && EqualityComparer<int?>.Default.Equals(layerIndex, other.layerIndex) 
      && EqualityComparer<int?>.Default.Equals(channelIndex, other.channelIndex);
    
    #endregion Equality

    public override ImageBinary Clone() => new ImageBinary(this);

  }
}
