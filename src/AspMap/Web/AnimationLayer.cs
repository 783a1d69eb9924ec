/*
 * Keeps an ordered, index-addressed list of GeoEvent objects along with a target string, an
 * argument string and a coordinate system that starts as WGS1984. Items are stored untyped and
 * cast back to GeoEvent by the indexer.
 */
using System.Collections;

namespace AspMap.Web
{
	public class AnimationLayer
	{
		private string m_target;
		private ArrayList m_list;
		private string m_arg;
		private CoordSystem m_coordSys;

		public AnimationLayer()
		{
			m_list = new ArrayList();
			m_target = null;
			m_arg = string.Empty;
			m_coordSys = CoordSystem.WGS1984;
		}
		
		public void Add(GeoEvent @event)
		{
			m_list.Add(@event);
		}
		
		public GeoEvent this[int index]
		{
			get
			{
				return (GeoEvent)m_list[index];
			}
			set
			{
				m_list[index] = value;
			}
		}
		
		
		public int Count
		{
			get
			{
				return m_list.Count;
			}
		}
		
		public void Clear()
		{
			m_list.Clear();
		}
		
		public void Remove(int index)
		{
			m_list.RemoveAt(index);		
		}
		
		public string Argument
		{
			get
			{
				return m_arg;
			}
			set
			{
				// A null value is ignored, so Argument is never null and starts as the empty
				// string.
				if (value != null)
				{
					m_arg = value;
				}
			}
		}
		
		public string Target
		{
			get
			{
				return m_target;
			}
			set
			{
				m_target = value;
			}
		}
		
		public CoordSystem CoordinateSystem
		{
			get
			{
				return m_coordSys;
			}
			
			set
			{
				if (value != null)
				{
					m_coordSys = value;
				}
			}
		}
	}
}
