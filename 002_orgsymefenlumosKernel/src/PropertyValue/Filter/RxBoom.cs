/*
 * Defines three animated radix effects that share the chaser base: a band of whole rings, a run of
 * single points, and a scrolling multi-colour pattern. Each call to processRadix takes the input
 * radix, builds a coloured result and advances a per-instance position counter, so repeated calls
 * move the pattern one step per frame. Each effect adds its own named parameters in
 * ParametersInternal and handles them in get/setParameterInternal; other names are passed to the
 * base class. RxColorScroll also keeps a persistent work radix and a cached copy of its colours,
 * and rebuilds both when the colour list or the ring layout changes.
 */
using LumosLIB.Kernel;
using LumosLIB.Kernel.Log;
using LumosLIB.Kernel.Scene.Fanning;
using LumosLIB.Tools;
using org.symefen.lumos.Kernel.HAL.Lists;
using org.symefen.lumos.Kernel.PropertyType;
using org.symefen.lumos.Kernel.PropertyValue.Attachable;
using org.symefen.lumos.Kernel.Scene.Fanning;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace org.symefen.lumos.Kernel.PropertyValue.Filter
{
	public class RxBoom : AbstractChaserKindRxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance( typeof( RxBoom ) );

		public RxBoom()
			: base( 5d, false )
		{
			// Set default values
			BoomColor = LumosColor.White;
		}

		public override string Name
		{
			get
			{
				return "Radix Boom";
			}
		}

		protected override ILumosLog Log
		{
			get
			{
				return log;
			}
		}

		[UpdateParameter( true, true )]
		public object BoomColor { get; set; }

		/// <summary>
		/// Frame counter. Every processRadix call that paints increments it, and it wraps to 0 once
		/// it reaches the ring count.
		/// </summary>
		private int position = 0;

		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				var list = new List<AttachableParameter>( base.ParametersInternal );
				list.Add( new AttachableParameter( "Boom Color", null, typeof( ColorFannedValue ) ) );
				return list;
			}
		}

		protected override object getParameterInternal( string name )
		{
			if( LumosTools.EqualsIgnoreCase( name, "Boom Color" ) )
				return FannedValueManager.getInstance().convertToContainerInstance( this.BoomColor );
			return base.getParameterInternal( name );
		}

		protected override bool setParameterInternal( string name, object value )
		{
			// The colour is stored only if it can be converted; otherwise the base class gets a
			// chance to handle the name.
			if( LumosTools.EqualsIgnoreCase( name, "Boom Color" )
				&& FannedValueManager.getInstance().canConvertToValueInstance( value ) )
			{
				this.BoomColor = FannedValueManager.getInstance().convertToValueInstance( value );
				return true;
			}
			return base.setParameterInternal( name, value );
		}

		protected override bool processRadix( Radix input, out Radix output )
		{
			var offset = FannedValueManager.ToInt( this.Offset );
			var startPos = GetIndexToUse();
			// The band width is clamped to 1..Rings, so it never exceeds the ring count.
			var size = LumosTools.Limit( FannedValueManager.ToInt( this.Size ), 1, input.Rings );

			if( this.position >= input.Rings )
				this.position = 0;

			// Expands the colour setting to one entry per ring and drops entries that do not
			// convert to a colour. If none remain, the input is returned unchanged and position
			// does not advance.
			var colors = AttachableTools.FillObjectArrays( this.BoomColor, input.Rings ).Select( c => c.TryConvertToColor( true ) ).NotNull().ToArray();
			if( colors.Length == 0 )
			{
				output = input;
				return true;
			}

			// The result is a fresh radix with the same ring layout, so only the rings painted
			// below carry colour from this frame.
			var work = Radix.FromRings( input.RingSegments );

			for( var i = 0; i < size; i++ )
			{
				// Paints `size` consecutive rings, starting at offset + position and wrapped into
				// the ring count. Example: with 5 rings, size 2, offset 0 and position 4, rings 4
				// and 0 are lit.
				var ring = ( i + offset + this.position ).Mod( work.Rings );
				// Every ring in the band gets the same colour index; it changes only as position
				// advances between frames.
				var curcol = ( this.position + startPos ) % colors.Length;

				work.SetRingColor( ring, colors[curcol] );
			}

			output = work;
			this.position++;
			return true;
		}

		protected override AbstractChaserKindRxEffect cloneAbstractChaserKindRxEffect()
		{
			// Only BoomColor is copied here, and the new instance's position starts at 0.
			var result = new RxBoom();
			result.BoomColor = this.BoomColor;
			return result;
		}
	}

	public class RxSnakeScroll : AbstractChaserKindRxEffect
	{
		private static readonly ILumosLog log = LumosLogger.getInstance( typeof( RxSnakeScroll ) );

		public RxSnakeScroll()
			: base( 5d, false )
		{
			// Default snake length is 4 points.
			this.Size = 4d;

			// Set default values
			SnakeColor = LumosColor.White;
		}

		public override string Name
		{
			get
			{
				return "Radix Snake";
			}
		}

		protected override ILumosLog Log
		{
			get
			{
				return log;
			}
		}

		[UpdateParameter( true, true )]
		public object SnakeColor { get; set; }

		/// <summary>
		/// Index into the point sequence; it resets to 0 when it reaches the point count.
		/// </summary>
		private int position = 0;

		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				var list = new List<AttachableParameter>( base.ParametersInternal );
				list.Add( new AttachableParameter( "Snake Color", null, typeof( ColorFannedValue ) ) );
				return list;
			}
		}

		protected override object getParameterInternal( string name )
		{
			if( LumosTools.EqualsIgnoreCase( name, "Size" ) )
				return FannedValueManager.getInstance().convertToContainerInstance( this.Size );
			else if( LumosTools.EqualsIgnoreCase( name, "Snake Color" ) )
				return FannedValueManager.getInstance().convertToContainerInstance( this.SnakeColor );
			return base.getParameterInternal( name );
		}

		protected override bool setParameterInternal( string name, object value )
		{
			if( LumosTools.EqualsIgnoreCase( name, "Size" )
				&& FannedValueManager.getInstance().canConvertToValueInstance( value ) )
			{
				this.Size = FannedValueManager.getInstance().convertToValueInstance( value );
				return true;
			}
			else if( LumosTools.EqualsIgnoreCase( name, "Snake Color" )
				&& FannedValueManager.getInstance().canConvertToValueInstance( value ) )
			{
				this.SnakeColor = FannedValueManager.getInstance().convertToValueInstance( value );
				return true;
			}
			return base.setParameterInternal( name, value );
		}

		protected override bool processRadix( Radix input, out Radix output )
		{
			// The snake walks the radix points in the order GetPoints yields them.
			var points = input.GetPoints().ToList();

			if( this.position >= points.Count )
				this.position = 0;

			// The snake length is clamped to 1..point count, which keeps the Take below within the
			// doubled list.
			var secondsize = LumosTools.Limit( FannedValueManager.ToInt( this.Size ), 1, points.Count );
			var offset = FannedValueManager.ToInt( this.Offset );

			// The colour setting is expanded to one entry per snake point. If no entry converts to
			// a colour, the input passes through unchanged.
			var colors = AttachableTools.FillObjectArrays( this.SnakeColor, secondsize ).Select( c => c.TryConvertToColor( true ) ).NotNull().ToArray();
			if( colors.Length == 0 )
			{
				output = input;
				return true;
			}

			// A negative offset reverses the walking direction and is mapped to a zero-based start
			// on the reversed list: -1 becomes 0 and -3 becomes 2.
			if( offset < 0 )
			{
				offset = -offset;
				offset--;
				points.Reverse();
			}
			// Example: with 10 points, position 8 and offset 0, the snake starts at point 8.
			var realpos = ( this.position + offset ) % points.Count;

			var result = Radix.FromRings( input.RingSegments );

			var startPos = GetIndexToUse();

			// Concatenating the list with itself lets the snake wrap past the end. From the
			// example above, a length of 4 covers points 8, 9, 0 and 1.
			foreach( var point in points.Concat(points).Skip(realpos).Take(secondsize) )
			{
				// The colour steps by one per point, starting at GetIndexToUse and wrapped into
				// the colour count.
				result[point] = colors[LumosTools.Mod( startPos, colors.Length )];
				startPos++;
			}

			output = result;
			this.position++;

			return true;
		}

		protected override AbstractChaserKindRxEffect cloneAbstractChaserKindRxEffect()
		{
			var result = new RxSnakeScroll();
			result.SnakeColor = this.SnakeColor;
			return result;
		}

	}

	public class RxColorScroll : AbstractChaserKindRxEffect
	{

		private static readonly ILumosLog log = LumosLogger.getInstance( typeof( MxColorScroll ) );

		private const string DIRECTION = "Direction";
		private const string COLOR_LIST = "Color List";

		/// <summary>
		/// Persistent canvas that createScroll keeps drawing on from frame to frame; it is
		/// recreated when the ring layout changes.
		/// </summary>
		private Radix _workRadix;

		public RxColorScroll()
			: base( 5d, false )
		{
			Direction = ERadixScrollDirection.RingOutThenInFromTop;
			ColorList = IDWrapper.Empty;
			updateColorList();
		}

		[UpdateParameter( true, false )]
		public ERadixScrollDirection Direction { get; set; }

		[UpdateParameter( true, false )]
		public IDWrapper ColorList
		{
			get
			{
				return _colorList;
			}
			set
			{
				// updateColorList runs only on a real change, because it clears scrollColors and
				// so forces the next frame to rebuild the scroll.
				if( !Equals( this._colorList, value ) )
				{
					this._colorList = value;
					updateColorList();
				}
			}
		}

		private IDWrapper _colorList;

		public override string Name
		{
			get
			{
				return "Radix Color Scroll";
			}
		}

		protected override ILumosLog Log
		{
			get
			{
				return log;
			}
		}

		protected override IEnumerable<AttachableParameter> ParametersInternal
		{
			get
			{
				var values = new object[] {
					ERadixScrollDirection.RingOutThenInFromTop, ERadixScrollDirection.RingOutThenInFromBottom, 
					ERadixScrollDirection.LargestRingRightToLeft, ERadixScrollDirection.LargestRingLeftToRight, 
					ERadixScrollDirection.SegmentS2BToB2S, ERadixScrollDirection.SegmentS2BToB2STop,
				};

				// Offers as choices every item list whose items are EnumColor.
				var valuesAvailableLists = ItemListManager.getInstance().ItemLists.Where( c => c.ItemType == typeof( EnumColor ) ).Select( c => new IDWrapper( c.ID, c.Name ) );

				var list = new List<AttachableParameter>( base.ParametersInternal );
				list.Add( new AttachableParameter( DIRECTION, null, typeof( ERadixScrollDirection ), values ) );
				list.Add( new AttachableParameter( COLOR_LIST, null, typeof( IDWrapper ), valuesAvailableLists.Cast<object>().ToArray() ) );
				return list;
			}
		}

		protected override object getParameterInternal( string name )
		{
			if( LumosTools.EqualsIgnoreCase( name, DIRECTION ) )
				return Direction;
			else if( LumosTools.EqualsIgnoreCase( name, COLOR_LIST ) )
				return ColorList;

			return base.getParameterInternal( name );
		}

		protected override bool setParameterInternal( string name, object value )
		{
			if( LumosTools.EqualsIgnoreCase( name, DIRECTION )
				&& value is ERadixScrollDirection )
			{
				Direction = (ERadixScrollDirection)value;
				return true;
			}

			else if( LumosTools.EqualsIgnoreCase( name, COLOR_LIST )
				&& value is IDWrapper )
			{
				ColorList = (IDWrapper)value;
				return true;
			}
			return base.setParameterInternal( name, value );
		}

		/// <summary>
		/// scrollColors is the snapshot used while animating; colorlist is the source it is copied
		/// from. Clearing scrollColors tells processRadix to rebuild.
		/// </summary>
		private readonly List<Color> scrollColors = new List<Color>();
		private readonly List<Color> colorlist = new List<Color>();

		private void updateColorList()
		{
			// With no list chosen, a fixed four-colour default is used. If a chosen ID is not
			// found, the previous colours are kept.
			if( ColorList.Equals( IDWrapper.Empty ) )
			{
				lock( this.colorlist )
				{
					colorlist.Clear();
					colorlist.Add( Color.Red );
					colorlist.Add( Color.Green );
					colorlist.Add( Color.Blue );
					colorlist.Add( Color.Yellow );
					lock( this.scrollColors )
						this.scrollColors.Clear();
				}
			}
			else
			{
				var obj = ItemListManager.getInstance().GetItemListByID( ColorList.ID );
				if( obj != null )
				{
					lock( this.colorlist )
					{
						this.colorlist.Clear();
						this.colorlist.AddRange( obj.Items.Cast<EnumColor>().Select( c => c.ColorColor ) );
						lock( this.scrollColors )
							this.scrollColors.Clear();
					}
				}
			}
		}

		protected override bool processRadix( Radix input, out Radix output )
		{
			// Rebuilds when the colour snapshot was cleared, no canvas exists yet, or the input's
			// segments per ring differ from the canvas. Otherwise it just advances one step.
			if( this.scrollColors.Count == 0 || this._workRadix == null || !input.RingSegments.SequenceEqual( this._workRadix.RingSegments ) )
			{
				lock( this.colorlist )
				{
					output = createNewScroll( input );
				}
			}
			else
			{
				lock( this.scrollColors )
				{
					output = createScroll( input );
				}
			}

			return true;
		}

		private int position;

		/// <summary>
		/// When no colour list is set, this fetches or creates the default colour list and assigns
		/// it through setParameter. It returns false when that assignment succeeds and true
		/// otherwise.
		/// </summary>
		protected override bool preUpdateChildParametersHook()
		{
			if( !base.preUpdateChildParametersHook() )
				return false;

			if( ColorList.Equals( IDWrapper.Empty ) )
			{
				var obj = ItemListManager.getInstance().GetOrCreateDefaultItemList( ColorItemList.COLORLIST_TYPE );

				if( obj != null )
				{
					if( setParameter( this.WithName( COLOR_LIST ), new IDWrapper( obj.ID, obj.Name ) ) )
						return false;
				}
			}

			return true;
		}

		private Radix createNewScroll( Radix r )
		{
			// Resets the snapshot and canvas before copying the current colours. An empty colour
			// list returns the input unchanged.
			this.scrollColors.Clear();

			this._workRadix = Radix.FromRings( r.RingSegments );
			this.scrollColors.AddRange( this.colorlist );

			if( this.scrollColors.Count == 0 )
				return r;

			if( this.position >= this.scrollColors.Count )
				this.position = 0;

			switch( Direction )
			{
				case ERadixScrollDirection.RingOutThenInFromBottom:
				case ERadixScrollDirection.RingOutThenInFromTop:
				{
					// Pre-runs the scroll Rings + 1 times, so the new canvas and position already
					// hold a stepped pattern. One more step then produces the returned frame.
					for( int i = 0; i <= r.Rings; i++ )
					{
						createScroll( r );
					}
					return createScroll( r );
				}
				case ERadixScrollDirection.LargestRingLeftToRight:
				case ERadixScrollDirection.LargestRingRightToLeft:
				{
					// The warm-up length is the largest segment count of any ring.
					var max = r.RingSegments.Max();
					for( int i = 0; i <= max; i++ )
					{
						createScroll( r );
					}
					return createScroll( r );
				}
				case ERadixScrollDirection.SegmentS2BToB2S:
				case ERadixScrollDirection.SegmentS2BToB2STop:
				{
					// The warm-up length is the total point count, so the shifting segment pattern
					// gets filled along the whole point list.
					var csum = r.RingSegments.Sum();
					for( int i = 0; i <= csum; i++ )
					{
						createScroll( r );
					}
					return createScroll( r );
				}
				default:
				{
					return r;
				}
			}
		}
		private Radix createScroll( Radix r )
		{
			var rrings = r.Rings;
			// Band size is at least 1 here; unlike the other effects, it has no upper bound.
			var size = Math.Max( 1, FannedValueManager.ToInt( Size ) );
			var startPos = GetIndexToUse();
			var offset = FannedValueManager.ToInt( this.Offset );

			List<RadixPoint> pointlist = null;

			switch( Direction )
			{
				case ERadixScrollDirection.RingOutThenInFromTop:
					{
						for( int ring = 0; ring < rrings; ring++ )
						{
							// Neighbouring rings take consecutive colours stepping backward, and
							// the increase in position moves them outward each frame. Example:
							// with 4 colours, position 1 and startPos 0, rings 0, 1 and 2 get
							// colours 1, 0 and 3.
							var curRingNumber = ( this.position - ring + startPos ).Mod( this.scrollColors.Count );
							for( int i = 0; i < size; i++ )
							{
								// With size > 1, each ring's colour also covers the following
								// rings, and later rings overwrite them.
								var realring = ( ring + i + offset ).Mod( rrings );
								this._workRadix.SetRingColor( realring, this.scrollColors[curRingNumber] );
							}
						}
					}
					break;
				case ERadixScrollDirection.RingOutThenInFromBottom:
					{
						for( int ring = 0; ring < rrings; ring++ )
						{
							var curRingNumber = ( this.position - ring + startPos ).Mod( this.scrollColors.Count );
							for( int i = 0; i < size; i++ )
							{
								var realring = ( ring + i + offset ).Mod( rrings );
								// Mirrors the ring index so the pattern runs from the opposite
								// end.
								realring = rrings - 1 - realring;
								this._workRadix.SetRingColor( realring, this.scrollColors[curRingNumber] );
							}
						}
					}
					break;
				case ERadixScrollDirection.LargestRingLeftToRight:
					{
						for( int i = 0; i < rrings; i++ )
						{
							// r[i] serves as the position count within ring i, so indices wrap
							// inside that ring.
							var maxRing = r[i];
							for( int j = 0; j < maxRing; j++ )
							{
								var curRingNumber = ( this.position - j + startPos ).Mod( this.scrollColors.Count );
								for( int k = 0; k < size; k++ )
								{
									var realring = ( j + k + offset ).Mod( maxRing );
									this._workRadix[i, realring] = this.scrollColors[curRingNumber];
								}
							}
						}
					}
					break;
				case ERadixScrollDirection.LargestRingRightToLeft:
					{
						for( int i = 0; i < rrings; i++ )
						{
							var maxRing = r[i];
							for( int j = 0; j < maxRing; j++ )
							{
								var curRingNumber = ( this.position - j + startPos ).Mod( this.scrollColors.Count );
								for( int k = 0; k < size; k++ )
								{
									var realring = ( j + k + offset ).Mod( maxRing );
									// Mirrors the index within the ring to reverse direction.
									realring = maxRing - 1 - realring;
									this._workRadix[i, realring] = this.scrollColors[curRingNumber];
								}
							}
						}
					}
					break;
				case ERadixScrollDirection.SegmentS2BToB2STop:
					{
						pointlist = _workRadix.GetPoints().ToList();
						// Reversing the point order makes the shift run in the opposite direction.
						pointlist.Reverse();
						goto case ERadixScrollDirection.SegmentS2BToB2S;
					}
				case ERadixScrollDirection.SegmentS2BToB2S:
					{
						if( pointlist == null )
							pointlist = _workRadix.GetPoints().ToList();

						// Rotates the point list left by a positive offset; offsets of 0 or less
						// leave it unchanged.
						while( offset > 0 )
						{
							var fcur = pointlist[0];
							pointlist.RemoveAt( 0 );
							pointlist.Add( fcur );
							offset--;
						}

						// Moves each colour one point toward the front, leaving the last `size`
						// points free.
						for( int i = 0; i < pointlist.Count - size; i++ )
						{
							var from = pointlist[i];
							var to = pointlist[i + 1];

							this._workRadix[from] = this._workRadix[to];
						}

						// The freed tail points all receive one colour. That new colour then moves
						// forward on later frames.
						for( int i = 0; i < Math.Min( size, pointlist.Count ); i++ )
						{
							var curnumber = ( this.position + startPos ).Mod( this.scrollColors.Count );
							this._workRadix[pointlist[pointlist.Count - 1 - i]] = this.scrollColors[curnumber];
						}
					}
					break;
				default:
					return r;
			}

			this.position++;
			if( this.position >= this.scrollColors.Count )
				this.position = 0;

			// The caller gets Clone() of the canvas, not the canvas itself, which is kept for the
			// next frame.
			return this._workRadix.Clone();
		}

		protected override AbstractChaserKindRxEffect cloneAbstractChaserKindRxEffect()
		{
			// The ColorList setter rebuilds the clone's colours from the copied list.
			var result = new RxColorScroll();
			result.Direction = Direction;
			result.ColorList = ColorList;
			return result;
		}
	}
}
