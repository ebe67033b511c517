/*
 * Applies grayscale morphological filters to an image through OpenCV's MorphologyEx. Every method
 * first replaces its input with the result of Img2Gray. It then builds a structuring element of
 * the chosen shape (rectangle by default, or cross or ellipse), windowWidth by windowHeight in
 * size and anchored at its centre, and runs the operation with replicated borders. The result is
 * converted back to the type of the gray image. The top-hat, black-hat and rolling-ball filters
 * pad the image with PadImage first and crop the result back to the source size. Erosion,
 * dilation, closing and opening run on an unpadded float copy, and the two hit-or-miss filters
 * rescale to 0..255 bytes first. The methods are static and share no state.
 */
using System;
using OpenCvSharp;

namespace ComputerVisionLibrary {
    class BasicMorphologyFilters {
        // neue Filtrierung

        // https://en.wikipedia.org/wiki/Top-hat_transform


        // https://docs.w3cub.com/opencv/function_reference/opencv_imgproc_morphological

        internal static Mat WhiteTopHatFilter(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            // White top-hat is the image minus its opening. It keeps bright details narrower than
            // the window and removes a smoothly varying background. Later steps use the gray image
            // that replaces src here, and the returned Mat takes its type.
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            // The anchor is the integer centre of the window. A 5x3 window gives anchor (2,1), and
            // an even width of 4 gives column 2, one right of the middle.
            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            // Any shape value other than CROSS or ELLIPSE keeps the rectangle built on the line
            // above.
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            Mat image = new Mat();
            imgArr.ConvertTo(image, MatType.CV_32FC1);
            // The operation runs on the padded gray source. The crop further down reads a
            // src-sized block starting at (windowWidth, windowHeight), so it relies on the padded
            // image holding src at that offset.
            image = BasicSmoothingFilters.PadImage(src, windowWidth, windowHeight);
            Mat tmp = new Mat();

            // https://github.com/shimat/opencvsharp/issues/1007 :=> API verändert...
            Cv2.MorphologyEx(image, tmp, MorphTypes.TopHat, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            // new Mat(tmp, cropRect) is a view into tmp's data. The ConvertTo below writes the
            // values into the separate Mat that is returned.
            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            tmp = new Mat(tmp, cropRect);

            Mat fin = new Mat();
            tmp.ConvertTo(fin, src.Type());
            return fin;
        }

        /// <summary>
        /// Black top-hat is the closing minus the image. It brings out dark details narrower than
        /// the window, such as thin dark lines on a brighter surface.
        /// </summary>
        internal static Mat BlackTopHatFilter(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            Mat image = new Mat();
            imgArr.ConvertTo(image, MatType.CV_32FC1);
            image = BasicSmoothingFilters.PadImage(src, windowWidth, windowHeight);
            Mat tmp = new Mat();

            // An anchor of (-1,-1) tells OpenCV to use the kernel centre, which matches the anchor
            // given to GetStructuringElement.
            Cv2.MorphologyEx(image, tmp, MorphTypes.BlackHat, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            // The same offset crop as in the white top-hat removes the padding added by PadImage.
            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            tmp = new Mat(tmp, cropRect);

            Mat fin = new Mat();
            tmp.ConvertTo(fin, src.Type());
            return fin;
        }

        /// <summary>
        /// Combines a top-hat and an opening of the same padded float image and kernel. Each source
        /// pixel is either kept or replaced by the opening value at that position.
        /// </summary>
        internal static Mat RollBallFilter(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            Mat image = new Mat();
            imgArr.ConvertTo(image, MatType.CV_32FC1);
            // Unlike the two top-hat methods, this pads the float copy, so both morphology results
            // below come from the float data.
            image = BasicSmoothingFilters.PadImage(image, windowWidth, windowHeight);
            Mat tmp = new Mat();

            Cv2.MorphologyEx(image, tmp, MorphTypes.TopHat, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            Mat tmp2 = new Mat();
            // A null anchor falls back to OpenCV's default of the kernel centre, so the opening
            // lines up with the top-hat above.
            Cv2.MorphologyEx(image, tmp2, MorphTypes.Open, kernel, null, 1, BorderTypes.Replicate);

            Rect cropRect = new Rect(windowWidth, windowHeight, src.Cols, src.Rows);
            // The top-hat and the opening are cropped, so the loop reads them with the same
            // coordinates as src.
            tmp = new Mat(tmp, cropRect);
            tmp2 = new Mat(tmp2, cropRect);

            Mat fin = new Mat();
            // fin is the float source, so the per-pixel Get<float> and Set<float> fit it.
            imgArr.ConvertTo(fin, MatType.CV_32FC1);

            // Example: if the source pixel is 10 and the cropped top-hat there is 12, fin takes
            // the opening value at that pixel. If the top-hat is 12 and the source is 20, the
            // source value stays.
            for (int i = 0; i < src.Rows; i++) {
                for (int j = 0; j < src.Cols; j++) {
                    if (tmp.Get<float>(i, j) > fin.Get<float>(i, j)) fin.Set<float>(i, j, tmp2.Get<float>(i, j));
                }
            }

            // The float result is converted back to the gray image's type, so values outside that
            // type's range saturate on the way.
            fin.ConvertTo(fin, src.Type());
            return fin;
        }

        /// <summary>
        /// Erosion sets each pixel to the minimum under the kernel. A 3x3 rectangle over values 9
        /// and a single 2 yields 2, so dark regions grow and bright specks shrink.
        /// </summary>
        internal static Mat MorphologicalErosion(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            // The operation runs on a float copy. Replicate border handling means pixels near the
            // edge compare against copies of the edge rather than a constant.
            imgArr.ConvertTo(imgArr, MatType.CV_32FC1);
            Mat tmp = new Mat();

            Cv2.MorphologyEx(imgArr, tmp, MorphTypes.Erode, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            tmp.ConvertTo(tmp, src.Type());
            return tmp;
        }

        /// <summary>
        /// Dilation sets each pixel to the maximum under the kernel, so bright regions grow and
        /// dark gaps narrower than the window close up.
        /// </summary>
        internal static Mat MorphologicalDilation(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            imgArr.ConvertTo(imgArr, MatType.CV_32FC1);
            Mat tmp = new Mat();

            Cv2.MorphologyEx(imgArr, tmp, MorphTypes.Dilate, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            tmp.ConvertTo(tmp, src.Type());
            return tmp;
        }

        /// <summary>
        /// Closing is a dilation followed by an erosion with the same element. It fills dark holes
        /// and gaps smaller than the window and leaves larger shapes roughly in place.
        /// </summary>
        internal static Mat MorphologicalClosing(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            imgArr.ConvertTo(imgArr, MatType.CV_32FC1);
            Mat tmp = new Mat();

            Cv2.MorphologyEx(imgArr, tmp, MorphTypes.Close, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            tmp.ConvertTo(tmp, src.Type());
            return tmp;
        }

        /// <summary>
        /// Opening is an erosion followed by a dilation. It removes bright specks smaller than the
        /// window, while bright areas that can hold the whole element survive.
        /// </summary>
        internal static Mat MorphologicalOpening(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);

            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            imgArr.ConvertTo(imgArr, MatType.CV_32FC1);
            Mat tmp = new Mat();

            Cv2.MorphologyEx(imgArr, tmp, MorphTypes.Open, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            tmp.ConvertTo(tmp, src.Type());
            return tmp;
        }

        internal static Mat HitMiss(Mat src, int windowWidth, int windowHeight, FilterShape shape = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);
            // OpenCV's hit-or-miss accepts only single-channel 8-bit input, so the gray image is
            // stretched to 0..255 and converted to bytes before the call.
            imgArr = BasicUtilityFilters.LinearScaleFilterMinMax(imgArr, 0, 255);

            imgArr.ConvertTo(imgArr, MatType.CV_8UC1);

            // GetStructuringElement yields only 0 and 1 cells, so this kernel marks cells that
            // must be foreground and none that must be background.
            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            if (shape == FilterShape.CROSS) kernel = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            else if (shape == FilterShape.ELLIPSE) kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidth, windowHeight), new Point(windowWidth / 2, windowHeight / 2));
            kernel.ConvertTo(kernel, MatType.CV_8UC1);

            Mat tmp = new Mat();

            Cv2.MorphologyEx(imgArr, tmp, MorphTypes.HitMiss, kernel, new Point(-1, -1), 1, BorderTypes.Replicate);

            tmp.ConvertTo(tmp, src.Type());
            return tmp;
        }


        /// <summary>
        /// Builds its own hit-or-miss from two erosions. One finds where every hit-element cell is
        /// bright, and the other finds where every surrounding miss-element cell is dark. The two
        /// results are ANDed.
        /// </summary>
        internal static Mat HitB0andMissB1(Mat src, int windowWidthHit, int windowHeightHit, int windowWidthMiss, int windowHeightMiss, FilterShape shapeHit = FilterShape.RECT, FilterShape shapeMiss = FilterShape.RECT) {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat imgArr = new Mat();
            src.CopyTo(imgArr);
            imgArr = BasicUtilityFilters.LinearScaleFilterMinMax(imgArr, 0, 255);

            imgArr.ConvertTo(imgArr, MatType.CV_8UC1);

            Mat kernelHit = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidthHit, windowHeightHit), new Point(windowWidthHit / 2, windowHeightHit / 2));
            if (shapeHit == FilterShape.CROSS) kernelHit = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidthHit, windowHeightHit), new Point(windowWidthHit / 2, windowHeightHit / 2));
            else if (shapeHit == FilterShape.ELLIPSE) kernelHit = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidthHit, windowHeightHit), new Point(windowWidthHit / 2, windowHeightHit / 2));
            // Both kernels are 8-bit, as the morphology calls need.
            kernelHit.ConvertTo(kernelHit, MatType.CV_8UC1);

            Mat kernelMiss = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(windowWidthMiss, windowHeightMiss), new Point(windowWidthMiss / 2, windowHeightMiss / 2));
            if (shapeMiss == FilterShape.CROSS) kernelMiss = Cv2.GetStructuringElement(MorphShapes.Cross, new Size(windowWidthMiss, windowHeightMiss), new Point(windowWidthMiss / 2, windowHeightMiss / 2));
            else if (shapeMiss == FilterShape.ELLIPSE) kernelMiss = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(windowWidthMiss, windowHeightMiss), new Point(windowWidthMiss / 2, windowHeightMiss / 2));
            kernelMiss.ConvertTo(kernelMiss, MatType.CV_8UC1);
            // The miss element leaves out the cells that the centred hit element covers, so the
            // two are disjoint and a pixel can be bright under one and dark under the other.
            Rect hitInMiss = new Rect(windowWidthMiss / 2 - windowWidthHit / 2, windowHeightMiss / 2 - windowHeightHit / 2, windowWidthHit, windowHeightHit);
            // Example: a 5x5 miss and a 3x3 hit give hitInMiss (1,1,3,3). The overlap is the same
            // rectangle, and the rectangular miss keeps its 16 border cells. A 5x5 hit in a 3x3
            // miss gives (-1,-1,5,5), overlap (0,0,3,3) and hit rectangle (1,1,3,3).
            Rect overlap = hitInMiss & new Rect(0, 0, windowWidthMiss, windowHeightMiss);
            // The hit kernel's own cells are the mask, so a cross or ellipse hit clears only the
            // miss cells it actually covers.
            kernelMiss[overlap].SetTo(new Scalar(0), kernelHit[overlap - hitInMiss.Location]);

            Mat tmp1 = new Mat(src.Size(), src.Type());
            // Erosion with the hit element takes the minimum under its cells, so a pixel stays
            // high only if all of them are bright.
            Cv2.MorphologyEx(imgArr, tmp1, MorphTypes.Erode, kernelHit, new Point(-1, -1), 1, BorderTypes.Replicate);

            double maxVal = double.MinValue;
            double minVal = double.MaxValue;
            // MinMaxLoc overwrites both start values. Only maxVal is used, as the level for the
            // inversion.
            Cv2.MinMaxLoc(imgArr, out minVal, out maxVal);

            // Inverting turns dark pixels bright. Eroding the inverted image gives maxVal minus
            // the largest original value under the miss cells, which is high only where all of
            // them are dark.
            Mat imgInv = (Mat)(Scalar.All(maxVal) - imgArr);
            Mat tmp2 = new Mat(src.Size(), src.Type());
            Cv2.MorphologyEx(imgInv, tmp2, MorphTypes.Erode, kernelMiss, new Point(-1, -1), 1, BorderTypes.Replicate);

            Mat fin = new Mat();
            // The AND works bit by bit, not as a minimum. With maxVal 255, a hit result of 200 and
            // a miss result of 205 give 200 (11001000 & 11001101). With pure 0/255 inputs it
            // yields 255 only where both tests pass.
            Cv2.BitwiseAnd(tmp1, tmp2, fin);
            fin.ConvertTo(fin, src.Type());
            return fin;
        }
    }
}
