/*
 * Provides a ListView whose generated containers are ListViewCtrlItem. Pressing on an already
 * selected item does not change the selection at once. The item captures the mouse and applies the
 * selection only on release, and only if the pointer never left a small drag box around the press
 * point. Multi-selection therefore survives the start of a drag. The list clears the selection on
 * a press unless Ctrl or Shift is held, and it swallows right-button presses on selected items.
 * Both hit-test helpers walk from the element under the pointer up through its parents.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneMex.Framework.Utils;

namespace QuaneMex.Controls
{
    public class ListViewCtrlItem : ListViewItem
    {
        /// <summary>
        /// Set once the left button moves outside _DragBox, and reset on every left press.
        /// </summary>
        private bool _IsDragged;
        /// <summary>
        /// Records whether this press hit an item that was already selected, which means the
        /// selection is deferred until release.
        /// </summary>
        private bool _IsSelectedBeforeMouseDown;
        private Rect _DragBox;

        public ListViewCtrlItem() : base()
        {
            // The box is twice the system minimum drag distance on each axis and is centred on the
            // press point. For example, with a minimum of 4 pixels it is 8 by 8, so the pointer
            // must move more than 4 pixels from the press point to count as a drag.
            double dragWidth = (SystemParameters.MinimumHorizontalDragDistance * 2.0), dragHeight = (SystemParameters.MinimumVerticalDragDistance * 2.0);
            Size size = new Size(dragWidth, dragHeight);
            _DragBox = new Rect(size);            
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled)
            {
                // An unselected item is selected straight away through the base handler. A
                // selected item skips the base handler, so pressing it to start a drag keeps the
                // whole current selection.
                if (!this.IsSelected)
                {
                    base.OnMouseLeftButtonDown(e);
                    _IsSelectedBeforeMouseDown = false;
                }
                else
                {
                    _IsSelectedBeforeMouseDown = true;
                    if (Mouse.Captured != this)
                    {
                        // SubTree capture makes sure the button release still reaches this item
                        // when the pointer has moved off it.
                        Mouse.Capture(this, CaptureMode.SubTree);
                    }
                }
                e.Handled = true;
            }

            _IsDragged = false;
            Point p = e.GetPosition(this);
            // Re-centres the drag box on each press, even when the event arrived already handled.
            _DragBox.X = p.X - (_DragBox.Width / 2.0);
            _DragBox.Y = p.Y - (_DragBox.Height / 2.0);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point p = Mouse.GetPosition(this);
            if ((e.LeftButton == MouseButtonState.Pressed) && !_DragBox.Contains(p.X, p.Y))
            {
                _IsDragged = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!_IsDragged && _IsSelectedBeforeMouseDown)
            {
                // Applies the selection that the press deferred by passing the release arguments
                // to the base press handler, so a plain click on a selected item still selects as
                // usual.
                base.OnMouseLeftButtonDown(e);
            }
            if (Mouse.Captured == this)
            {
                // Capture is released only if this item owns it, so capture held by another
                // element is left alone.
                this.ReleaseMouseCapture();
            }
        }
    }

    public class ListViewCtrl : ListView
    {   
        //Indicate whether the mouse is over the scrollbar
		 public bool IsMouseOverScrollbar()
         { 
			// Returns false when nothing is under the pointer.
			bool overScrollbar = false;
            Point mouse = Mouse.GetPosition(this);
            HitTestResult test = VisualTreeHelper.HitTest(this, mouse);
            if (test != null)
            {
                DependencyObject depObj = test.VisualHit;
                while (depObj != null)
                {
                    if (depObj is System.Windows.Controls.Primitives.ScrollBar)
                    { 
                        overScrollbar = true;
                        break; 
                    }
                    // Visual and Visual3D nodes climb the visual tree, and any other node, such as
                    // content elements outside the visual tree, climbs the logical tree. The walk
                    // ends when a parent is null.
                    if ((depObj is Visual) || (depObj is System.Windows.Media.Media3D.Visual3D))
                    { 
                        depObj = VisualTreeHelper.GetParent(depObj); 
                    }
                    else 
                    { 
                        depObj = LogicalTreeHelper.GetParent(depObj); 
                    }
                }
            }
			return overScrollbar;
		}

        //Indicate whether the mouse is over the ListViewCtrlItems
		public bool IsMouseOverItems(out System.Windows.Controls.ListViewItem itemUnderMouse)
        { 
			bool overItems = false;
			// itemUnderMouse stays null whenever the method returns false.
			itemUnderMouse = null;
            Point mouse = Mouse.GetPosition(this);
            HitTestResult test = VisualTreeHelper.HitTest(this, mouse);
            if (test != null)
            {
                DependencyObject depObj = test.VisualHit;
                while (depObj != null)
                {
					// Stops at the first ListViewCtrlItem found while walking up from the hit, so
					// nested content inside an item still resolves to that item.
					if (depObj is ListViewCtrlItem)
					{
						itemUnderMouse = depObj as  ListViewCtrlItem;
						overItems = true;
						break;
					}
                    if ((depObj is Visual) || (depObj is System.Windows.Media.Media3D.Visual3D))
                    { 
                        depObj = VisualTreeHelper.GetParent(depObj); 
                    }
                    else 
                    { 
                        depObj = LogicalTreeHelper.GetParent(depObj); 
                    }
                }
            }
			return overItems;		
		}

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // The selection is cleared unless a Ctrl or Shift key on either side is held. Focus is
            // taken in both cases, and the base handler is not called.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift) && !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                this.UnselectAll();
            }
            this.Focus();
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {	
			ListViewItem item;	
            // if mouse is over one of items and this item is selected, don't process the MouseRightButtonDown.
            if (this.IsMouseOverItems(out item) && item.IsSelected)          
            {
                // Marking the preview handled keeps the bubbling right-button press from reaching
                // the item, so a right click on a selected item leaves the current selection as it
                // is.
                e.Handled = true;
            }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Containers must be ListViewCtrlItem for the deferred selection to apply and for
            // IsMouseOverItems to find items.
            return new ListViewCtrlItem();
        }
    }
}
